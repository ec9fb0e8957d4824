using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using RinGOch.HtmlGenerators;
using Xunit;

namespace RinGOch.Tests
{
	// reading, writing, comments and trackbacks, blogmgr.p2p, and the posting rules
	[Collection("gateway")]
	public class BlogTests
	{
		GatewayFixture gw;

		public BlogTests(GatewayFixture gw)
		{
			this.gw = gw;
		}

		// "name=value&..." from the pairs kv (name, value, ...)
		static string Form(params string[] kv)
		{
			StringBuilder form = new StringBuilder();
			for (int i = 0; i < kv.Length; i += 2)
				form.Append((i > 0 ? "&" : "") + kv[i] + "=" + Uri.EscapeDataString(kv[i + 1]));
			return form.ToString();
		}

		// POST /<blog>/post.p2p; auth "user:pass" or null
		Response PostTo(Guid blog, string auth, params string[] kv)
		{
			if (auth == null)
				return gw.Post("/" + blog + "/post.p2p", Form(kv));
			return gw.Post("/" + blog + "/post.p2p", Form(kv), "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(auth)));
		}

		Response PostEntry(Guid blog, string auth, string date, string title, string text)
		{
			return PostTo(blog, auth, "type", "post", "date", date, "title", title, "text", text);
		}

		static string EntryPath(Guid blog, string date, string title)
		{
			return "/" + blog + "/" + date + "/" + BlogData.GetTitleHash(title);
		}

		[Fact]
		public void EntryIsReadOnEveryPage()
		{
			Guid blog = gw.CreatePage("読むブログ", WebType.Blog);
			Assert.Equal(302, PostEntry(blog, null, "2024/05/06", "初日の記事", "初日の本文").Status);

			Assert.Contains("初日の記事", gw.Get("/" + blog + "/").Text);
			Assert.Contains("初日の本文", gw.Get(EntryPath(blog, "2024/05/06", "初日の記事")).Text);
			Assert.Contains("初日の本文", gw.Get("/" + blog + "/2024/05/06/index.html").Text);
			Assert.Contains("初日の本文", gw.Get("/" + blog + "/2024/05/index.html").Text);
			Assert.Contains("<title>初日の記事</title>", gw.Get("/" + blog + "/index.rdf").Text);

			// 記事ナビの次の記事の題名も HTML のまま書きません
			PostEntry(blog, null, "2024/05/07", "翌日の<続き>", "翌日の本文");
			string first = gw.Get(EntryPath(blog, "2024/05/06", "初日の記事")).Text;
			Assert.Contains("翌日の&lt;続き&gt; &raquo;", first);
			Assert.DoesNotContain("翌日の<続き>", first);
		}

		[Fact]
		public void SpecialPageFileAndPreviewAreWritten()
		{
			Guid blog = gw.CreatePage("書くブログ", WebType.Blog);
			Assert.Contains("name=\"trackback\"", gw.Get("/" + blog + "/post.p2p").Text);
			Assert.Contains("下書きの本文", PostTo(blog, null, "type", "preview", "date", "2024/05/06", "title", "下書き", "text", "下書きの本文").Text);

			PostEntry(blog, null, "about", "", "わたしについて");
			Assert.Contains("わたしについて", gw.Get("/" + blog + "/about.html").Text);

			Dictionary<string, string> fields = new Dictionary<string, string> { { "type", "post" } };
			Assert.Equal(302, gw.PostMultipart("/" + blog + "/post.p2p", fields, "file", "a.txt", Encoding.UTF8.GetBytes("ファイルの中身")).Status);
			Assert.Equal("ファイルの中身", gw.Get("/" + blog + "/files/a.txt").Text);
		}

		[Fact]
		public void HtmlEntryKeepsOnlyQuotedAttributesWithPlainLinks()
		{
			Guid blog = gw.CreatePage("HTMLのブログ", WebType.Blog);
			PostEntry(blog, null, "2024/05/06", "HTMLの記事", "@html<b title=a\"b>引用</b><a href=\"http://example.com/\">外</a>"
				+ "<a href=\"&#109;ailto:a@example.com\">宛先</a><form action=\"mailto:a@example.com\"></form><div background=\"mailto:a@example.com\">面</div>"
				+ "<meta http-equiv=\"refresh\" content=\"5; url=mailto:a@example.com\"><span style=\"font-family: evevalal\">字</span>"
				+ "<span style=\"background: url(http://example.com/a.png)\">絵</span>");

			string entry = gw.Get(EntryPath(blog, "2024/05/06", "HTMLの記事")).Text;
			Assert.Contains("<b title=\"a&quot;b\">引用</b><a href=\"http://example.com/\">外</a>", entry);
			Assert.Contains("<a>宛先</a><form></form><div>面</div><meta http-equiv=\"refresh\"><span style=\"font-family: \">字</span>", entry);
			Assert.Contains("<span style=\"background: url(&quot;http://example.com/a.png&quot;)\">絵</span>", entry);
		}

		[Fact]
		public void CommentAndLocalTrackbackAreShownUnderTheEntry()
		{
			Guid to = gw.CreatePage("受けるブログ", WebType.Blog);
			Guid from = gw.CreatePage("送るブログ", WebType.Blog);
			PostEntry(to, null, "2024/05/06", "元の記事", "元の本文");

			Response c = PostTo(to, null, "type", "comment", "date", "2024/05/06", "title", "元の記事", "author", "太郎", "trip", "", "text", "いいですね");
			Assert.EndsWith("#comments", c.Header("Location"));
			PostTo(from, null, "type", "post", "date", "2024/05/07", "title", "返事の記事", "text", "読みました",
				"trackback", "http://127.0.0.1:" + gw.Port + EntryPath(to, "2024/05/06", "元の記事"));

			string entry = gw.Get(EntryPath(to, "2024/05/06", "元の記事")).Text;
			Assert.Contains("いいですね", entry);
			Assert.Contains("返事の記事", entry);
			Assert.Contains("返事の記事", gw.Get("/" + to + "/trackbacks.html").Text);
		}

		[Fact]
		public void ManagerPagesListAndDeleteEntries()
		{
			Guid blog = gw.CreatePage("管理するブログ", WebType.Blog);
			PostEntry(blog, null, "2024/05/06", "消す記事", "消す本文");
			foreach (string page in new string[] { "0", "1", "3", "4", "5", "6", "7", "8" })
				Assert.Contains("class=\"menu\"", gw.Get("/blogmgr.p2p?page=" + page + "&id=" + blog).Text);
			Assert.Contains("消す記事", gw.Get("/blogmgr.p2p?page=2&id=" + blog).Text);

			Response r = gw.Post("/blogmgr.p2p", Form("page", "2", "id", blog.ToString(), "del_2024/05/06_x", "消す記事"));
			Assert.Contains("1エントリー", r.Text);
			Assert.DoesNotContain("消す記事", gw.Get("/" + blog + "/").Text);
		}

		[Fact]
		public void EntryWithoutKeyOrPasswordIsRefused()
		{
			Guid blog = gw.CreatePage("鍵の無いブログ", WebType.Blog);
			gw.WithoutManagerKey(blog, delegate
			{
				Assert.Equal(401, gw.Get("/" + blog + "/post.p2p").Status);
				PostEntry(blog, null, "2024/05/06", "鍵なしの記事", "x");
				string main = gw.Get("/" + blog + "/").Text;
				Assert.Contains("鍵の無いブログ", main);
				Assert.DoesNotContain("鍵なしの記事", main);
			});
		}

		[Fact]
		public void RegisteredPasswordLetsAnEntryThrough()
		{
			Guid blog = gw.CreatePage("鍵を預けるブログ", WebType.Blog);
			Assert.Contains("鍵登録に成功しました", gw.Post("/blogmgr.p2p", Form("page", "6", "id", blog.ToString(), "user", "alice", "pass", "secret")).Text);
			gw.WithoutManagerKey(blog, delegate
			{
				PostEntry(blog, "alice:wrong", "2024/05/06", "違うパスワードの記事", "x");
				PostEntry(blog, "alice:secret", "2024/05/06", "預けた鍵の記事", "x");
				string main = gw.Get("/" + blog + "/").Text;
				Assert.DoesNotContain("違うパスワードの記事", main);
				Assert.Contains("預けた鍵の記事", main);
			});
		}

		[Theory]
		[InlineData("post")]
		[InlineData("comment")]
		public void BadDateIsReported(string type)
		{
			Guid blog = gw.CreatePage("日付のブログ", WebType.Blog);
			Response r = PostTo(blog, null, "type", type, "date", "2024/13/45", "title", "x", "text", "y", "author", "a", "trip", "");
			Assert.Contains("日付が認識できません", r.Text);
		}
	}
}
