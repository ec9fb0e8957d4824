/*
 * Holds one comment on a blog entry as filled in by BlogDataDivider.Divide.
 */
namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 記事へのコメントです。ファイル名 "日付\0記事タイトル"、名前は投稿者。
	/// </summary>
	public class BlogCommentData : BlogPostData
	{
		public string EntryTitle;
		public string Comment;
		public string Name;
		/// <summary>署名の正しいトリップの公開鍵XML(無ければnull)</summary>
		public byte[] Trip;
	}
}
