/*
 * Recognizes lines starting with LEFT:, CENTER: or RIGHT: and makes the matching alignment line
 * from the keyword and the rest of the line.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class ArrangedLineChain : LineChain
	{
		public ArrangedLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			Match m = Regex.Match( line, @"^(?<keyword>LEFT:|CENTER:|RIGHT:)(?<content>.*)" );
			if ( !m.Success )
			{
				return null;
			}
			string keyword = m.Groups[ "keyword" ].Value;
			string content = m.Groups[ "content" ].Value;
			if ( keyword == "LEFT:" )
			{
				return new ArrangedOnLeftLineData( keyword, content );
			}
			if ( keyword == "CENTER:" )
			{
				return new ArrangedOnCenterLineData( keyword, content );
			}
			// Once the pattern has matched, only RIGHT: can remain.
			return new ArrangedOnRightLineData( keyword, content );
		}
	}
}
