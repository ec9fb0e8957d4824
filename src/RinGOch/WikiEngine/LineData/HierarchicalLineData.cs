/*
 * Base for nestable line types whose keyword length is the nesting depth. The open tag is repeated
 * once per level gained over the previous line, and the close tag once per level dropped before
 * the next line. Against a line of another type, the full depth is opened or closed.
 */
using System;
using System.Text;

namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// 開始タグを,の数だけ書く。
	/// </summary>
	public abstract class HierarchicalLineData : ILineData
	{
		protected string _keyword;
		protected string _content;
		private string _tag;

		public abstract string GetContent();

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		/// <param name="tag">対応する開始タグと終了タグの文字列。HTML4。</param>
		public HierarchicalLineData( string keyword, string content, string tag )
		{
			_keyword = keyword;
			_content = content;
			_tag = tag;
		}

		public string Keyword
		{
			get { return _keyword; }
		}

		public string GetOpenTag( ILineData previous )
		{
			// Exact runtime types are compared, so an ordered list line after an unordered one
			// opens its full depth. For the same type, "-" followed by "---" opens two elements,
			// and a shallower line opens none.
			if ( previous.GetType().Equals( GetType() ) )
			{
				return GetTagFromDepth( OpenType.Open, _keyword.Length - previous.Keyword.Length );
			}
			else
			{
				return GetTagFromDepth( OpenType.Open, _keyword.Length );
			}
		}

		public string GetCloseTag( ILineData next )
		{
			if ( next.GetType().Equals( GetType() ) )
			{
				// For the same type, "---" followed by "-" closes two elements, and a deeper next
				// line closes none.
				return GetTagFromDepth( OpenType.Close, _keyword.Length - next.Keyword.Length );
			}
			else
			{
				return GetTagFromDepth( OpenType.Close, _keyword.Length );
			}
		}

		private string GetTagFromDepth( OpenType openType, int depth )
		{
			StringBuilder sb = new StringBuilder();
			// A zero or negative depth yields an empty string.
			for ( int i = 0; i < depth; i++ )
			{
				sb.Append( GetTag( openType ) );
			}
			return sb.ToString();
		}

		private string GetTag( OpenType openType )
		{
			if ( openType == OpenType.Open )
			{
				return "<" + _tag + ">\r\n";
			}
			else
			{
				return "</" + _tag + ">\r\n";
			}
		}

		private enum OpenType
		{
			Open,
			Close
		}

		public string GetHeading()
		{
			return "";
		}
	}
}
