/*
 * Converts wiki text through a new ContentsTransformer whose link target is _blank.
 */
namespace RinGOch.WikiEngine
{
	public class Engine
	{
		public static string Transform( string contents, WebHeaderInfo header, WebPostInfo[] posts, WebPostInfo displaying )
		{
			ContentsTransformer ct = new ContentsTransformer( header, posts, displaying,
				"_blank" );
			return ct.Transform( contents );
		}
	}
}
