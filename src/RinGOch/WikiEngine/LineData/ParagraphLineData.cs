namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのpタグで段落化するLineの情報を保持するクラス。
	/// </summary>
	public class ParagraphLineData : StructuredLineData
	{
		/// <summary>
		/// Used when isParagraph is true; false wraps the line in a span instead.
		/// </summary>
		private const string TAG_P = "p";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="content">行の値</param>
		public ParagraphLineData( string content, bool isParagraph )
			: base( string.Empty, content, isParagraph ? TAG_P : "span", "" )
		{
		}
		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="content">行の値</param>
		public ParagraphLineData( string content )
			: this ( content, true )
		{
		}

		public override string GetContent()
		{
			// Ends every paragraph line with CRLF.
			return _content + "\r\n";
		}
	}
}
