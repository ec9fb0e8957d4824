/*
 * Sorts a raw page post into one of the blog data classes. The file name is split on NUL
 * characters, and the post is classed by the number of parts, the first part and the poster name.
 * Entries, settings posts, key files and attachments are accepted only from the page manager.
 * Comments and trackbacks are accepted from anyone. Any exception, such as a date that
 * DateTime.Parse rejects, becomes null, so callers only need to skip nulls.
 */
using System;
using System.Text;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// ポストをファイル名の形式からブログのデータに振り分けます。
	/// </summary>
	public class BlogDataDivider
	{
		/// <summary>
		/// BlogData, BlogCommentData, BlogTrackbackData, BlogKeyData, BlogFileData, BlogMgrData のどれか。
		/// 認識できないポストや、管理者の署名が必要なのに無いポストは null。
		/// </summary>
		public static object Divide(WebHeaderInfo info, WebPostInfo post)
		{
			try
			{
				// A null file name becomes a single empty part, which matches no key name and
				// gives null.
				string[] f = (post.FileName ?? "").Split('\0');
				bool mgr = IsManagerPost(info, post);

				// One part means a bare key name such as key or css.
				if (f.Length == 1)
				{
					if (!mgr) return null;
					switch (f[0])
					{
						case "key":
							BlogKeyData key = new BlogKeyData(post.Data);
							SetCommon(key, post);
							return key;
						case "about":
						case "css":
						case "desc":
						case "menu":
						case "head":
						case "base":
							BlogMgrData m = new BlogMgrData();
							SetCommon(m, post);
							m.Title = f[0];
							m.Body = post.Body;
							m.Name = post.Name;
							m.Sign = post.Signature;
							m.Trip = post.Trip;
							return m;
					}
					return null;
				}
				else if (f.Length == 2 && f[0] == "file")
				{
					if (!mgr) return null;
					BlogFileData file = new BlogFileData();
					SetCommon(file, post);
					file.FileName = f[1];
					file.RawData = post.Data;
					return file;
				}
				else if (f.Length == 2 && post.Name == "")
				{
					// 記事
					if (!mgr) return null;
					// Two parts with an empty poster name make an entry, because file\0name was
					// taken by the branch above. A non-empty name falls through to the comment
					// branch.
					BlogData blog = new BlogData();
					SetCommon(blog, post);
					blog.Date = DateTime.Parse(f[0]);
					blog.Title = f[1];
					blog.Body = post.Body;
					blog.Name = post.Name;
					blog.Sign = post.Signature;
					blog.Trip = post.Trip;
					return blog;
				}
				else if (f.Length == 2)
				{
					// コメント
					BlogCommentData comm = new BlogCommentData();
					SetCommon(comm, post);
					comm.Date = DateTime.Parse(f[0]);
					comm.EntryTitle = f[1];
					comm.Comment = post.Body;
					comm.Name = post.Name;
					// A comment keeps its trip only when the signature verifies; otherwise Trip
					// stays null.
					if (post.Trip != null && post.Trip.Length > 0 && post.IsEffectiveSignature()) comm.Trip = post.Trip;
					return comm;
				}
				else if (f.Length == 3)
				{
					// トラックバック
					string[] name = (post.Name ?? "").Split(new char[] { '\0' }, 2);
					BlogTrackbackData track = new BlogTrackbackData();
					SetCommon(track, post);
					track.Date = DateTime.Parse(f[0]);
					track.URL = f[1];
					track.EntryTitle = f[2];
					track.BlogName = name[0];
					track.Title = name.Length > 1 ? name[1] : "";
					track.Quotation = post.Body;
					return track;
				}
				return null;
			}
			catch
			{
				return null;
			}
		}

		static void SetCommon(BlogPostData data, WebPostInfo post)
		{
			data.Id = post.GUID;
			data.Posted = post.Posted;
		}

		// ページ管理者の鍵で正しく署名されたポストか
		static bool IsManagerPost(WebHeaderInfo info, WebPostInfo post)
		{
			// A post or header without a key can never count as a manager post.
			if (post.Trip == null || post.Trip.Length == 0 || info.Trip == null) return false;
			try
			{
				string a = TextUtility.GetMiddleRangeString(Encoding.ASCII.GetString(post.Trip), "<Modulus>", "</Modulus>");
				string b = TextUtility.GetMiddleRangeString(Encoding.ASCII.GetString(info.Trip), "<Modulus>", "</Modulus>");
				// Only the Modulus elements are compared, so key XML that differs elsewhere still
				// matches if the signature verifies.
				return a == b && post.IsEffectiveSignature();
			}
			catch
			{
				return false;
			}
		}
	}
}
