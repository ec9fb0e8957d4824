/*
 * Holds one trackback to a blog entry, built by BlogDataDivider from a file name with three parts.
 */
namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 記事へのトラックバックです。ファイル名 "yyyy/MM/dd\0URL\0記事タイトル"、名前 "ブログ名\0タイトル"、本文は概要。
	/// </summary>
	public class BlogTrackbackData : BlogPostData
	{
		public string BlogName;
		public string Title;
		public string URL;
		public string EntryTitle;
		public string Quotation;
	}
}
