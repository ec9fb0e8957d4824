namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのh５の組み合わせで見出しタグ化するLineの情報を保持するクラス。
	/// 開始タグと終了タグとh要素の大きさを内包しているので
	/// 開始はGetOpenTag、終了はGetCloseTagだけ書く。
	/// </summary>
	public class HeadingLineData : ILineData
	{
		private const string TAG_H = "h";

		/// <summary>
		/// 行頭の文字列。hを大きさ+1で数える。
		/// </summary>
		private string _keyword;

		/// <summary>
		/// 行の値。
		/// </summary>
		private string _content;

		/// <summary>
		/// tag
		/// </summary>
		private string _tag;

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public HeadingLineData( string keyword, string content )
		{
			_keyword = keyword;
			_content = content;
			// The heading level is the keyword length plus one: a one-character keyword gives h2,
			// a three-character keyword h4.
			_tag = TAG_H + ( keyword.Length + 1 ).ToString();
		}

		public string Keyword
		{
			get { return _keyword; }
		}

		public string GetOpenTag( ILineData previous )
		{
			return "<" + _tag + ">";
		}

		/// <summary>
		/// Written whatever follows, so every heading line is its own element.
		/// </summary>
		public string GetCloseTag( ILineData next )
		{
			return "</" + _tag + ">\r\n";
		}

		public string GetHeading()
		{
			return "";
		}

		public string GetContent()
		{
			return _content;
		}
	}
}
