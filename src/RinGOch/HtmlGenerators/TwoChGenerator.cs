/*
 * Produces the text formats read by 2ch-style browsers: the board menu, a subject list of threads,
 * and per-thread dat files in two line layouts. The menu is downloaded and gets local category
 * links spliced in; subjects and dats are read from Interface and WebCacheReader. GenerateDat and
 * GenerateJBBSDat share their signature handling with WebCertificationCache: posts up to the
 * stored end GUID reuse the cached error list, newer ones are verified, and the last post's GUID
 * plus the updated list are saved for the next call.
 */
using System;
using System.Collections;
using System.Net;
using System.IO;
using System.Text;
using System.Web;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 2chブラウザ互換用
	/// </summary>
	public class TwoChGenerator
	{
		private const string DefaultURL = "http://menu.2ch.net/bbsmenu.html";
		
		public static string GenerateMenu()
		{
			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder);
			WebClient client = new WebClient();
			
			// A configured URL that is null, empty or does not begin with http is replaced by
			// DefaultURL.
			string url = IniMgr.read("bbsmenu", "url", DefaultURL);
			if (url == null || url.Length == 0 ||
			    url.StartsWith("http") == false)
				url = DefaultURL;
			// The menu is decoded as Shift_JIS; a failed download throws out of this method, since
			// nothing here catches it.
			string menuHtml = Encoding.GetEncoding("shift-jis").GetString(client.DownloadData(url));
			
			// The local block goes in before the last <br>, found case-insensitively through
			// ToLower; with no <br> it is appended at the end.
			int index = menuHtml.ToLower().LastIndexOf("<br>");
			if (index < 0)
				index = menuHtml.Length;
			
			writer.Write(menuHtml.Substring(0, index));
			writer.WriteLine("<BR><BR><B>RinGOch</B><BR>");
			// The すべて entry matches the category that GenerateSubject treats as all boards.
			writer.WriteLine("<A HREF=" + HttpHtmlGenerator.CreateLocalAddress() + HttpUtility.UrlEncode("すべて") + "/>" + HttpUtility.HtmlEncode("すべて") + "</A><br>");
			foreach (string name in WebCategories.Categories)
				writer.WriteLine("<A HREF=" + HttpHtmlGenerator.CreateLocalAddress() + HttpUtility.UrlEncode(name) + "/>" + HttpUtility.HtmlEncode(name) + "</A><br>");
			writer.WriteLine("");
			writer.WriteLine("");
			
			writer.Write(menuHtml.Substring(index));
			writer.Close();
			
			return builder.ToString();
		}
		
		public static string GenerateSubject(string cate)
		{
			StringBuilder builder = new StringBuilder();
			StringWriter writer = new StringWriter(builder);
			
			cate = cate.ToLower();
			object[] headers = Interface.GetWebHeaders();
			// Headers are ordered by update time through WebHeaderComparer before listing.
			Array.Sort(headers, new WebHeaderComparer(WebHeaderComparerField.Update, true));
			// Categories are compared after lowercasing; only ImageBoard, FileBoard and
			// TextOnlyBoard headers are listed, each as GUID.dat<>title (post count), or with .cgi
			// when UseExtendedDat is set.
			foreach (WebHeaderInfo header in headers)
			if (header.Category.ToLower() == cate || cate == "すべて")
			if (header.Type == WebType.FileBoard || header.Type == WebType.ImageBoard || header.Type == WebType.TextOnlyBoard)
			{
				if(HttpServerSetting.UseExtendedDat)
					writer.WriteLine(header.GUID.ToString() + @".cgi<>" + HttpUtility.HtmlEncode(header.Title) + @" (" + header.Posts.ToString() + ")");
				else
					writer.WriteLine(header.GUID.ToString() + @".dat<>" + HttpUtility.HtmlEncode(header.Title) + @" (" + header.Posts.ToString() + ")");
			}
			writer.Close();
			return builder.ToString();
		}
		
		public static string GenerateDat(Guid id)
		{
			if (WebCacheReader.IsCached(id))
			{
				WebHeaderInfo info = WebCacheReader.ReadHeader(id);
				if (info.Type != WebType.FileBoard && info.Type != WebType.ImageBoard && info.Type != WebType.TextOnlyBoard)
					return string.Empty;

				WebPostInfo[] posts = WebCacheReader.ReadAllPost(info.GUID);
				StringBuilder builder = new StringBuilder();
				StringWriter writer = new StringWriter(builder);
				// Starts from the sign errors saved by earlier calls for this thread.
				ArrayList signerrorlist = new ArrayList(WebCertificationCache.GetSignErrorList(info.GUID));
				// endIndex is the position of a probe WebPostInfo carrying the stored end GUID,
				// found through Array.IndexOf and the type's equality; with no match it is -1, so
				// every signed post is verified.
				int endIndex = Array.IndexOf(posts, new WebPostInfo("", "", DateTime.Now, WebCertificationCache.GetEndGuid(info.GUID, info.Created), null, null, "", null));
				int current = 0;
				
				foreach (WebPostInfo post in posts)
				{
					string body = HttpUtility.HtmlEncode(post.Body).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>");
					body = HttpHtmlGenerator.ReplaceLocalAddress(body);
					if (post.Data != null && post.Data.Length > 0)
						body += "<BR><BR>" + HttpHtmlGenerator.CreateURLLink(HttpHtmlGenerator.CreateLocalAddress() + info.GUID.ToString() + @"/" + post.GUID.ToString() + @"/" + HttpUtility.UrlEncode(post.FileName));
					string name = post.Name;
					if (post.Trip != null)
					{
						// Posts after endIndex are verified now and failures are added to the
						// list; earlier posts reuse the saved list. With endIndex 4, posts 0 to 4
						// are not re-verified and posts from 5 on are.
						if (current > endIndex)
						{
							if (!post.IsEffectiveSignature())
							{
								name += "◆認証エラー";
								signerrorlist.Add(post.GUID);
							}
							else
								name += "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
						}
						else if (signerrorlist.Contains(post.GUID))
							name += "◆認証エラー";
						else 
							name += "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
					}
					// Each line is name<><>date<>body<>title, with the mail field empty and the
					// title only on the first line.
					writer.WriteLine(HttpUtility.HtmlEncode(name) +
					                 "<><>" +
					                 HttpUtility.HtmlEncode(post.Posted.ToString()) +
					                 "<>" +
					                 body + "<>" + (current == 0 ? HttpUtility.HtmlEncode(info.Title) : ""));
					current++;
				}
				// Saving the last GUID means the next call verifies only posts added after it.
				if (posts.Length > 0)
					WebCertificationCache.SetEndGuid(info.GUID, info.Created, posts[posts.Length - 1].GUID, (Guid[])signerrorlist.ToArray(typeof(Guid)));
				
				writer.Close();
				return builder.ToString();
			}
			else
			{
				// An uncached thread returns an empty dat after CheckUpdatePage is called for its
				// id.
				Interface.CheckUpdatePage(id);
				return string.Empty;
			}
		}
		/// <summary>
		/// Same cache and signature handling as GenerateDat, but each line is led by a short ID
		/// from TextUtility.GuidToResID.
		/// </summary>
		public static string GenerateJBBSDat(Guid id)
		{
			if (WebCacheReader.IsCached(id))
			{
				WebHeaderInfo info = WebCacheReader.ReadHeader(id);
				if (info.Type != WebType.FileBoard && info.Type != WebType.ImageBoard && info.Type != WebType.TextOnlyBoard)
					return string.Empty;

				WebPostInfo[] posts = WebCacheReader.ReadAllPost(info.GUID);
				StringBuilder builder = new StringBuilder();
				StringWriter writer = new StringWriter(builder);
				ArrayList signerrorlist = new ArrayList(WebCertificationCache.GetSignErrorList(info.GUID));
				int endIndex = Array.IndexOf(posts, new WebPostInfo("", "", DateTime.Now, WebCertificationCache.GetEndGuid(info.GUID, info.Created), null, null, "", null));
				int current = 0;
				
				foreach (WebPostInfo post in posts)
				{
					string body = HttpUtility.HtmlEncode(post.Body).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>");
					body = HttpHtmlGenerator.ReplaceLocalAddress(body);
					if (post.Data != null && post.Data.Length > 0)
						body += "<BR><BR>" + HttpHtmlGenerator.CreateURLLink(HttpHtmlGenerator.CreateLocalAddress() + info.GUID.ToString() + @"/" + post.GUID.ToString() + @"/" + HttpUtility.UrlEncode(post.FileName));
					string name = post.Name;
					if (post.Trip != null)
					{
						if (current > endIndex)
						{
							if (!post.IsEffectiveSignature())
							{
								name += "◆認証エラー";
								signerrorlist.Add(post.GUID);
							}
							else
								name += "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
						}
						else if (signerrorlist.Contains(post.GUID))
							name += "◆認証エラー";
						else 
							name += "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
					}
					// The first line carries the thread title followed by one more <>; every other
					// line ends with an empty title field and <>.
					if (current == 0) 
					{	// 最初の書き込みを生成
						writer.WriteLine(TextUtility.GuidToResID(post.GUID) + "<>" +
						                 HttpUtility.HtmlEncode(name) +
						                 "<><>" +
						                 HttpUtility.HtmlEncode(post.Posted.ToString()) +
						                 "<>" +
						                 body +
						                 "<>" +
						                 HttpUtility.HtmlEncode(info.Title) + "<>");
					}
					else
					{
						writer.WriteLine(TextUtility.GuidToResID(post.GUID) + "<>" +
						                 HttpUtility.HtmlEncode(name) +
						                 "<><>" +
						                 HttpUtility.HtmlEncode(post.Posted.ToString()) +
						                 "<>" +
						                 body +
						                 "<><>");
					}
					current++;
				}
				if (posts.Length > 0)
					WebCertificationCache.SetEndGuid(info.GUID, info.Created, posts[posts.Length - 1].GUID, (Guid[])signerrorlist.ToArray(typeof(Guid)));
				
				writer.Close();
				return builder.ToString();
			}
			else
			{
				Interface.CheckUpdatePage(id);
				return string.Empty;
			}
		}		
	}
}
