/*
 * Line data for bullet lists nested by HierarchicalLineData. Each li gets a class named after its
 * depth, so the keyword "--" gives class li2.
 */
namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのulタグで番号なしリスト化するLineの情報を保持するクラス。
	/// </summary>
	public class UnorderedListLineData : HierarchicalLineData
	{
		private const string TAG_UL = "ul";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public UnorderedListLineData( string keyword, string content )
			: base( keyword, content, TAG_UL )
		{
		}

		public override string GetContent()
		{
			return string.Concat(
				"<li class=\"li", _keyword.Length, "\">",
					_content, "</li>\r\n" );
		}
	}
}
