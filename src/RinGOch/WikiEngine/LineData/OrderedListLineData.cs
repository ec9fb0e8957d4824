namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのolタグで番号付きリスト化するLineの情報を保持するクラス。
	/// </summary>
	public class OrderedListLineData : HierarchicalLineData
	{
		private const string TAG_OL = "ol";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public OrderedListLineData( string keyword, string content )
			: base( keyword, content, TAG_OL )
		{
		}

		public override string GetContent()
		{
			// One item per line; HierarchicalLineData supplies the surrounding ol levels.
			return "<li>" + _content + "</li>\r\n";
		}
	}
}
