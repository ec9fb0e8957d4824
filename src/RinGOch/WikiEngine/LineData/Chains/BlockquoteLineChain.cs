/*
 * Makes a blockquote line from lines that begin with one to three escaped &gt; entities; a bare >
 * does not match.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class BlockquoteLineChain : LineChain
	{
		public BlockquoteLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			// With four or more entities, the first three form the keyword and the rest stays in
			// content.
			Match m = Regex.Match( line, @"^(?<keyword>(&gt;){1,3})(?<content>.*)" );
			if ( m.Success )
			{
				return new BlockquoteLineData( m.Groups[ "keyword" ].Value, m.Groups[ "content" ].Value );
			}
			return null;
		}
	}
}
