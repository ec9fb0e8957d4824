/*
 * Line data for left-aligned lines. A run of consecutive lines of this type shares one div with
 * class arrange_left, and each line's content ends with CRLF.
 */
namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのdivタグで左寄せ化するLineの情報を保持するクラス。
	/// </summary>
	public class ArrangedOnLeftLineData : StructuredLineData
	{
		private const string TAG_DIV = "div";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public ArrangedOnLeftLineData( string keyword, string content )
			: base( keyword, content, TAG_DIV, "arrange_left" )
		{
		}

		public override string GetContent()
		{
			return _content + "\r\n";
		}
	}
}
