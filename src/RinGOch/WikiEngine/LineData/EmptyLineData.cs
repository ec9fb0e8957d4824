/*
 * Line data that adds no tags, keyword or heading, and returns its content as given or empty. This
 * lets callers run inline replacement on plain text without block markup.
 */
namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// 何も書かない。
	/// </summary>
	public class EmptyLineData : ILineData
	{
		private string _content = "";

		public EmptyLineData( string content )
		{
			_content = content;
		}
		public EmptyLineData()
		{
		}

		public string Keyword
		{
			get { return ""; }
		}

		public string GetOpenTag( ILineData previous )
		{
			return "";
		}

		public string GetCloseTag( ILineData next )
		{
			return "";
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
