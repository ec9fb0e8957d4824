/*
 * Chain handler for preformatted lines: one leading whitespace character is the keyword, and
 * everything after it, including further spaces, is the content. Other lines give null.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class PreformatLineChain : LineChain
	{
		public PreformatLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			Match m = Regex.Match( line, @"^(?<keyword>\s)(?<content>.*)" );
			if ( m.Success )
			{
				return new PreformatLineData( m.Groups[ "keyword" ].Value, m.Groups[ "content" ].Value );
			}
			return null;
		}
	}
}
