using System;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// ブログを成すポスト(記事・コメント・トラックバック・便利情報・ファイル・鍵)の共通部分です。
	/// </summary>
	public abstract class BlogPostData
	{
		/// <summary>元のポストのGUID</summary>
		public Guid Id;
		/// <summary>ポストの投稿日時</summary>
		public DateTime Posted;
		/// <summary>記事の日付(記事・コメント・トラックバック)</summary>
		public DateTime Date;
	}
}
