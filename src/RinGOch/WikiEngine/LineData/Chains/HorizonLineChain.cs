/*
 * Makes a horizontal rule from a line that begins with four hyphens. Anything after them is
 * dropped, so content is always empty.
 */
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData.Chains
{
	public class HorizonLineChain : LineChain
	{
		public HorizonLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			Match m = Regex.Match( line, @"^(?<keyword>-{4})" );
			if ( m.Success )
			{
				return new HorizonLineData( m.Groups[ "keyword" ].Value, "" );
			}
			return null;
		}
	}
}
