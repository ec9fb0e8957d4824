/*
 * Line data for definition lists. Consecutive lines share one dl, and each line's content splits
 * at a '|' into a dt term and a dd description.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのdlタグで定義リスト化するLineの情報を保持するクラス。
	/// </summary>
	public class DifinitionListLineData : StructuredLineData
	{
		private const string TAG_DL = "dl";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public DifinitionListLineData( string keyword, string content )
			: base( keyword, content, TAG_DL, "" )
		{
		}

		public override string GetContent()
		{
			StringBuilder sb = new StringBuilder();

			// The term cannot contain ':' and runs to the last '|' before any colon. For example,
			// "a|b|c" gives term "a|b" and description "c". A line without such a '|' produces
			// empty output.
			Match m = Regex.Match( _content, @"^(?<dt>[^:]*)\|(?<dd>.*)" );
			if ( m.Success )
			{
				sb.Append( "<dt>" + m.Groups["dt"].Value + "</dt>" );
				sb.Append( "<dd>" + m.Groups["dd"].Value + "</dd>" );
				sb.Append( "\r\n" );
			}

			return sb.ToString();
		}
	}
}
