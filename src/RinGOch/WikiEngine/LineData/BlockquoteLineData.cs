/*
 * Line data for quoted lines. The escaped &gt; marks in the keyword are turned back into '>', so
 * its length counts the quote depth; for example, &gt;&gt; becomes >> for depth 2. Each line ends
 * with <br />.
 */
using System;

namespace RinGOch.WikiEngine.LineData
{
	/// <summary>
	/// HTMLのblockquoteタグで引用化するLineの情報を保持するクラス。
	/// </summary>
	public class BlockquoteLineData : HierarchicalLineData
	{
		private const string TAG_BLOCKQUOTE = "blockquote";

		/// <summary>
		/// LineDataのコンストラクタ。
		/// </summary>
		/// <param name="keyword">行頭文字列</param>
		/// <param name="content">行の値</param>
		public BlockquoteLineData( string keyword, string content )
			: base( keyword.Replace( "&gt;", ">" ), content, TAG_BLOCKQUOTE )
		{
		}

		public override string GetContent()
		{
			return _content + "<br />\r\n";
		}
	}
}
