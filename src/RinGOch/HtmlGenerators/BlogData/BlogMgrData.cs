namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 便利情報(about, css, desc, menu, head, base)です。ファイル名がそのままTitle。
	/// </summary>
	public class BlogMgrData : BlogPostData
	{
		/// <summary>
		/// One of about, css, desc, menu, head or base; only the newest post per title is kept.
		/// </summary>
		public string Title;
		public string Body;
		public string Name;
		public byte[] Sign;
		public byte[] Trip;
	}
}
