/*
 * Chain handler for table rows: a line that starts with ',' keeps that comma as its keyword and
 * the rest as cell text. Other lines give null.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class TableLineChain : LineChain
	{
		public TableLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			Match m = Regex.Match( line, @"^(?<keyword>,)(?<content>.*)" );
			if ( m.Success )
			{
				return new TableLineData( m.Groups[ "keyword" ].Value, m.Groups[ "content" ].Value );
			}
			return null;
		}
	}
}
