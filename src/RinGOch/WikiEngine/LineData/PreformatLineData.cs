namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのpreタグで整形化するLineの情報を保持するクラス。
	/// </summary>
	public class PreformatLineData : StructuredLineData
	{
		private const string TAG_PRE = "pre";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public PreformatLineData( string keyword, string content )
			: base( keyword, content, TAG_PRE, "" )
		{
		}

		public override string GetContent()
		{
			// Consecutive lines share one pre, and the leading whitespace keyword is not written.
			return _content + "\r\n";
		}
	}
}
