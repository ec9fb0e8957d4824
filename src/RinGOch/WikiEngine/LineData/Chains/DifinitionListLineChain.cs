/*
 * Makes a definition list line from a line that starts with a colon and has a | before any further
 * colon.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class DifinitionListLineChain : LineChain
	{
		public DifinitionListLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			// For example, ":term|text" matches, while ":a:b|c" and ":term" pass to the next link.
			Match m = Regex.Match( line, @"^(?<keyword>:)(?<content>[^:]*\|.*)" );
			if ( m.Success )
			{
				return new DifinitionListLineData( m.Groups[ "keyword" ].Value, m.Groups[ "content" ].Value );
			}
			return null;
		}
	}
}
