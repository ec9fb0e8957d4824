/*
 * Turns a blank line into empty line data, and a line starting with NUL into empty line data
 * holding the text after the NUL.
 */
namespace RinGOch.WikiEngine.LineData.Chains
{
	public class EmptyLineChain : LineChain
	{
		public EmptyLineChain()
		{
		}

		protected override ILineData CreateLineData( string line )
		{
			if ( line.Length == 0 )
			{
				return new EmptyLineData();
			}
			// BlockStyleCreatorが\0を仕込んだ行はそのまま書く
			if ( line[ 0 ] == '\0' )
			{
				return new EmptyLineData( line.Substring( 1 ) );
			}
			return null;
		}
	}
}
