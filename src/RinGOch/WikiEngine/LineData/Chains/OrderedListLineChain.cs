/*
 * Chain handler for numbered list lines: one to three leading '+' form the keyword that sets the
 * depth, and the rest is the content. Other lines give null.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class OrderedListLineChain : LineChain
	{
		public OrderedListLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			Match m = Regex.Match( line, @"^(?<keyword>\+{1,3})(?<content>.*)" );
			if ( m.Success )
			{
				return new OrderedListLineData( m.Groups[ "keyword" ].Value, m.Groups[ "content" ].Value );
			}
			return null;
		}
	}
}
