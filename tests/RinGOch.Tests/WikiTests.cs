/*
 * These tests drive the shared gateway fixture over HTTP against wiki pages. Each test creates its
 * own wiki with CreatePage, fills it through form posts, and then looks for fragments of the
 * returned HTML. The pages checked are view, edit, preview, list, history, attach and the manage
 * pages. Markup is checked by substring or regex, so a change in the exact output format breaks
 * these assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace RinGOch.Tests
{
	// view, edit, list/history, attachments, comments, and the wiki manage pages
	[Collection("gateway")]
	public class WikiTests
	{
		/// <summary>
		/// Fixture from the "gateway" collection that xUnit passes to the constructor, so all tests
		/// in the collection share one fixture.
		/// </summary>
		GatewayFixture gw;

		public WikiTests(GatewayFixture gw)
		{
			this.gw = gw;
		}

		/// <summary>
		/// Percent-encodes a value so Japanese text, '&amp;', '&lt;' and '#' arrive intact in form
		/// bodies and query strings.
		/// </summary>
		static string E(string s)
		{
			return Uri.EscapeDataString(s);
		}

		/// <summary>
		/// Posts a full edit form with a fixed editor name and an empty trip by default. The
		/// response is returned so callers can check the redirect.
		/// </summary>
		Response Write(Guid wiki, string name, string body, string trip = "")
		{
			return gw.Post("/" + wiki + "/wiki.p2p", "name=" + E(name) + "&editor=" + E("太郎") + "&trip=" + E(trip) + "&body=" + E(body) + "&write=1");
		}

		[Fact]
		public void ViewShowsThePageTheMenuBarAndUnknownPages()
		{
			Guid wiki = gw.CreatePage("表示するWiki", WebType.Wiki);
			Write(wiki, "Sub", "取り込まれる本文");
			Write(wiki, "MenuBar", "-メニューの項目");
			// One body covers a heading, a link, an include, a newest list and a C# code block;
			// the assertions below check each is rendered.
			Write(wiki, "FrontPage", "*見出し\n[[Sub]] [[#include(Sub)]]\n[[#newest(3)]]\n<code lang=\"csharp\">\npublic int x;\n</code>");

			string html = gw.Get("/" + wiki + "/wiki.p2p").Text;
			Assert.Contains("<h2>見出し</h2>", html);
			Assert.Contains("<a href=\"wiki.p2p?name=Sub\">Sub</a>", html);
			Assert.Contains("取り込まれる本文", html);
			Assert.Contains("<div class=\"menubar\">", html);
			Assert.Contains("<span style=\"color:blue;font-weight:bold\">public</span>", html);
			Assert.Contains("ページがありません", gw.Get("/" + wiki + "/wiki.p2p?name=" + E("無い")).Text);
		}

		[Fact]
		public void EditPreviewAndWriteGoBackToThePage()
		{
			Guid wiki = gw.CreatePage("編集するWiki", WebType.Wiki);
			Assert.Contains("<textarea name=\"body\"", gw.Get("/" + wiki + "/edit.p2p?name=Page").Text);
			Assert.Contains("<strong>太字</strong>", gw.Get("/" + wiki + "/preview.p2p?name=Page&editor=a&body=" + E("''太字''")).Text);

			Response r = Write(wiki, "Page", "書いた本文");
			Assert.Equal(302, r.Status);
			Assert.Equal("wiki.p2p?name=Page", r.Header("Location"));
			Assert.Contains("書いた本文", gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text);
		}

		[Fact]
		public void APageLockedByTheManagerRefusesEdits()
		{
			Guid wiki = gw.CreatePage("鍵のかかるWiki", WebType.Wiki);
			// The manager's trip comes from the cached header's Trip bytes, so a write with it
			// counts as the manager's.
			WebHeaderInfo info = (WebHeaderInfo)Interface.ReadCachedWebHeader(wiki);
			string trip = TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip));
			Write(wiki, "Page", "管理人の本文", trip);
			// Written without the trip; the assertion below expects the manager's text to still be
			// shown.
			Write(wiki, "Page", "他人の本文");
			// A page name containing markup, used to check that the lock message escapes it.
			Write(wiki, "<b>鍵</b>", "管理人の本文", trip);
			Assert.Contains("管理人の本文", gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text);

			// 管理鍵の無いノードからは編集できない
			gw.WithoutManagerKey(wiki, delegate
			{
				Assert.Contains("ロック中のため編集できません", gw.Get("/" + wiki + "/edit.p2p?name=Page").Text);
				Assert.Contains("&lt;b&gt;鍵&lt;/b&gt;はロック中", gw.Get("/" + wiki + "/edit.p2p?name=" + E("<b>鍵</b>")).Text);
			});
		}

		[Fact]
		public void ListAndHistoryShowThePagesAndAnOldVersionById()
		{
			Guid wiki = gw.CreatePage("履歴のあるWiki", WebType.Wiki);
			Write(wiki, "Page", "第1版");
			Write(wiki, "Page", "第2版");

			Assert.Contains("<a href=\"wiki.p2p?name=Page\">Page</a>", gw.Get("/" + wiki + "/list.p2p").Text);
			// Each history link holds a 36-character version id; the '&' is HTML-escaped in the
			// output.
			MatchCollection versions = Regex.Matches(gw.Get("/" + wiki + "/history.p2p").Text, "name=Page&amp;id=([0-9a-f-]{36})");
			Assert.Equal(2, versions.Count);
			// The test expects the second history link to be the first version.
			string old = gw.Get("/" + wiki + "/wiki.p2p?name=Page&id=" + versions[1].Groups[1].Value).Text;
			Assert.Contains("第1版", old);
			Assert.DoesNotContain("第2版", old);
		}

		[Fact]
		public void AttachmentsAreUploadedListedAndFetched()
		{
			Guid wiki = gw.CreatePage("添付のあるWiki", WebType.Wiki);
			// With an empty name the upload form is still shown.
			Assert.Contains("enctype=\"multipart/form-data\"", gw.Get("/" + wiki + "/attach.p2p?name=").Text);
			Write(wiki, "Page", "[[#ref(a.txt)]]");
			Response r = gw.PostMultipart("/" + wiki + "/attach.p2p", new Dictionary<string, string> { { "name", "Page" }, { "sender", "太郎" }, { "trip", "" } },
				"binary", "a.txt", Encoding.ASCII.GetBytes("hello"));
			Assert.Equal(302, r.Status);

			string list = gw.Get("/" + wiki + "/attach.p2p?name=Page").Text;
			Assert.Contains("enctype=\"multipart/form-data\"", list);
			// An attachment is addressed as a GUID folder followed by the file name.
			string file = Regex.Match(list, "[0-9a-f-]{36}/a\\.txt").Value;
			Assert.Contains(file, gw.Get("/" + wiki + "/attach.p2p").Text);
			Assert.Equal("hello", gw.Get("/" + wiki + "/" + file).Text);
			// The page's #ref output is expected to use the backslash form of that path.
			Assert.Contains(file.Replace("/", "\\"), gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text);
		}

		[Fact]
		public void ACommentLandsUnderItsBlock()
		{
			Guid wiki = gw.CreatePage("コメントのWiki", WebType.Wiki);
			Write(wiki, "Page", "[[#comments(c1)]]\n[[#comments(c2)]]");
			Assert.Contains("name=\"id\" value=\"c1\"", gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text);

			// The id names the comment block and wikiname names the page; c2 is chosen so its
			// position can be checked between the two forms.
			Response r = gw.Post("/" + wiki + "/wiki.p2p", "id=c2&comment=" + E("こんにちは") + "&sender=" + E("花子") + "&wikiname=Page");
			Assert.Equal(302, r.Status);
			string html = gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text;
			int comment = html.IndexOf("こんにちは");
			// The new comment must appear after the c1 form and before the c2 form's id field.
			Assert.True(comment > html.IndexOf("value=\"c1\""));
			Assert.True(comment < html.IndexOf("value=\"c2\""));

			// 埋め込みの無いコメントの#refはhttp等か相対のリンクだけ
			gw.Post("/" + wiki + "/wiki.p2p", "id=c1&comment=" + E("[[#ref(data:text/plain,hello)]]") + "&sender=" + E("花子") + "&wikiname=Page");
			// A data: URL given to #ref in a comment must not become a link.
			Assert.DoesNotContain("href=\"data:", gw.Get("/" + wiki + "/wiki.p2p?name=Page").Text);
		}

		[Fact]
		public void ManagePagesListTheWikiPages()
		{
			Guid wiki = gw.CreatePage("管理するWiki", WebType.Wiki);
			Write(wiki, "Page", "本文");
			// The site manage page links to the per-wiki manage page, which lists page names as
			// headings.
			Assert.Contains("manage_wiki.p2p?id=" + wiki, gw.Get("/manage.p2p?id=" + wiki).Text);
			Assert.Contains("<h3>Page</h3>", gw.Get("/manage_wiki.p2p?id=" + wiki).Text);
		}
	}
}
