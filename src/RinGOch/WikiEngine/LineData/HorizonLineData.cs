/*
 * Line data chosen by keyword. "----" gives a self-closing hr followed only by CRLF, and an empty
 * keyword gives a p element around the content. The tags ignore the neighbouring lines, so every
 * line gets its own element.
 */
namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのhrタグで水平線化するLineの情報を保持するクラス。
	/// </summary>
	public class HorizonLineData : ILineData
	{
		private const string KEYWORD_HR = "----";
		private const string TAG_HR = "hr";
		private const string KEYWORD_P = "";
		private const string TAG_P = "p";

		/// <summary>
		/// 行頭の文字列
		/// </summary>
		private string _keyword;
		/// <summary>
		/// 行の値
		/// </summary>
		private string _content;
		/// <summary>
		/// タグ文字列
		/// </summary>
		private string _tag;

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public HorizonLineData( string keyword, string content )
		{
			_keyword = keyword;
			_content = content;
			if ( keyword == KEYWORD_HR )
			{
				_tag = TAG_HR;
			}
			else if ( keyword == KEYWORD_P )
			{
				_tag = TAG_P;
			}
		}

		public string Keyword
		{
			get { return _keyword; }
		}

		public string GetOpenTag( ILineData previous )
		{
			// xhtmlだと <hr /> で出力する
			if ( _keyword == KEYWORD_HR )
			{
				return "<" + _tag + " />";
			}
			return "<" + _tag + ">";
		}

		public string GetCloseTag( ILineData next )
		{
			// A rule has no closing tag, so only a line break is written after it.
			if ( _keyword == KEYWORD_HR )
			{
				return "\r\n";
			}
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
