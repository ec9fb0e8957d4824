/*
 * Base for line types grouped into one flat block. A run of consecutive lines of the same exact
 * type gets one open tag before its first line and one close tag after its last line. The open tag
 * carries a class attribute when one is given.
 */
using System;

namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// 開始タグを書く。
	/// </summary>
	public abstract class StructuredLineData : ILineData
	{
		/// <summary>
		/// 行頭文字列
		/// </summary>
		private string _keyword;
		/// <summary>
		/// tagの種類。
		/// </summary>
		private string _class;
		private string _tag;
		/// <summary>
		/// 行の値。
		/// </summary>
		protected string _content;


		public abstract string GetContent();

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		/// <param name="tag">対応する開始タグと終了タグの文字列。HTML4。</param>
		/// <param name="style_class">開始タグのclass属性。空文字列""ならclass属性は使われない。</param>
		public StructuredLineData( string keyword, string content, string tag, string style_class )
		{
			_keyword = keyword;
			_content = content;
			_tag = tag;
			_class = style_class;
		}

		public string Keyword
		{
			get { return _keyword; }
		}

		public string GetOpenTag( ILineData previous )
		{
			// The same runtime type as the previous line means the block is already open. For
			// example, three table lines in a row share a single <table>.
			if ( previous.GetType().Equals( GetType() ) )
			{
				return "";
			}
			else
			{
				if ( _class == "" )
				{
					return "<" + _tag + ">\r\n";
				}
				else
				{
					return "<" + _tag + " class=\"" + _class + "\">\r\n";
				}
			}
		}


		public string GetCloseTag( ILineData next )
		{
			// The close tag is written only when the next line is of another type, including the
			// null-based neighbour used after the last line.
			if ( next.GetType().Equals( GetType() ) )
			{
				return "";
			}
			else
			{
				return "</" + _tag + ">\r\n";
			}
		}

		public string GetHeading()
		{
			return "";
		}
	}
}
