using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using RinGOch.HtmlGenerators;
using Xunit;

namespace RinGOch.Tests
{
	// view, post, attachments, abon, a page not in the cache
	[Collection("gateway")]
	public class BbsTests
	{
		/// <summary>
		/// This fixture is shared across the gateway collection, so each test creates its own page
		/// to keep posts apart.
		/// </summary>
		GatewayFixture gw;

		public BbsTests(GatewayFixture gw)
		{
			this.gw = gw;
		}

		Response Post(Guid page, string message, string name = "", string trip = "")
		{
			// Sending check=passed skips the confirmation page and posts at once.
			return gw.Post("/" + page + "/", "name=" + Uri.EscapeDataString(name) + "&trip=" + Uri.EscapeDataString(trip)
				+ "&message=" + Uri.EscapeDataString(message) + "&check=passed");
		}

		Response PostFile(Guid page, string fileName, byte[] file)
		{
			var fields = new Dictionary<string, string> { { "name", "" }, { "trip", "" }, { "message", "添付" }, { "check", "passed" } };
			return gw.PostMultipart("/" + page + "/", fields, "binary", fileName, file);
		}

		// 表示された本文の番号
		string Shown(Guid page, string range)
		{
			// Only one digit is captured, so this works for posts 本文1 to 本文9 only.
			return string.Join(" ", Regex.Matches(gw.Get("/" + page + "/" + range).Text, "本文(\\d)").Cast<Match>().Select(m => m.Groups[1].Value));
		}

		[Fact]
		public void ViewShowsRangesTheNewMarkAndTheXml()
		{
			Guid page = gw.CreatePage("表示するテキスト板", WebType.TextOnlyBoard);
			for (int i = 1; i <= 4; i++)
				Post(page, "本文" + i);

			string html = gw.Get("/" + page + "/").Text;
			Assert.Equal(4, Regex.Matches(html, "New!").Count);
			Assert.Contains("<a href=\"1-\">1-</a>", html);

			// 範囲の外の 1 番は、範囲が 2 つ以上か最後の 1 つの時に先頭に出ます
			Assert.Equal("1 2 3", Shown(page, "2-3"));
			Assert.Equal("2", Shown(page, "2"));

			Post(page, "本文5");
			html = gw.Get("/" + page + "/").Text;
			// The earlier view marked posts 1 to 4 as read, so only post 5 is still new.
			Assert.Single(Regex.Matches(html, "New!").Cast<Match>());
			Assert.Matches("<a id=\"_newres\"></a>\\s*<dl[^>]*class=\"new\">.*本文5", html);

			string xml = gw.Get("/" + page + "/thread.xml").Text;
			Assert.Equal(5, Regex.Matches(xml, "<post>").Count);
			Assert.Contains("<title>表示するテキスト板</title>", xml);
		}

		[Fact]
		public void TripsShowWhetherTheSignatureHolds()
		{
			Guid page = gw.CreatePage("トリップのテキスト板", WebType.TextOnlyBoard);
			RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
			string trip = TextUtility.XmlToTrip(rsa.ToXmlString(false));
			// Storing the private key here makes its trip appear as an option in the post form.
			gw.Post("/trip.p2p", "privateKey=" + Uri.EscapeDataString(rsa.ToXmlString(true)));
			Assert.Contains("<option value=\"" + trip + "\">", gw.Get("/" + page + "/").Text);

			Post(page, "署名あり", "署名者", trip);
			gw.Get("/" + page + "/");
			// 署名の合わないポストをキャッシュに足す
			using (FileStream fs = new FileStream(Path.Combine(gw.Folder, "Cache", page + ".dat"), FileMode.Append))
				new WebPostInfo("偽者", "署名違い", DateTime.Now, Guid.NewGuid(), Encoding.ASCII.GetBytes(rsa.ToXmlString(false)), new byte[128], "", null).Serialize(fs);

			string html = gw.Get("/" + page + "/").Text;
			Assert.Contains("<span class=\"signOK\">◆" + trip + "</span>", html);
			Assert.Contains("<span class=\"signError\">◆認証エラー (" + trip + ")</span>", html);

			// 署名エラーを覚えた後の dat も、認証エラーのまま
			string dat = Encoding.GetEncoding("shift-jis").GetString(gw.Get("/" + Uri.EscapeDataString("雑談") + "/dat/" + page + ".dat").Body);
			Assert.Contains("署名者◆" + trip + "<>", dat);
			Assert.Contains("偽者◆認証エラー<>", dat);
		}

		[Theory]
		[InlineData("", "名無し")]
		[InlineData("Tom \"T\" Jerry", "Tom &quot;T&quot; Jerry")]	// 確認ページの value="…" で切れない
		public void PostGoesThroughTheConfirmationPage(string name, string shown)
		{
			Guid page = gw.CreatePage("書き込むテキスト板", WebType.TextOnlyBoard);
			var fields = new Dictionary<string, string> { { "name", name }, { "trip", "" }, { "message", "確かめる本文" } };
			string check = gw.PostMultipart("/" + page + "/", fields, "binary", "", new byte[0]).Text;
			Assert.Contains("内容の確認", check);
			Assert.DoesNotContain("確かめる本文", gw.Get("/" + page + "/").Text);

			// 確認ページのフォームをそのまま送る
			string form = string.Join("&", Regex.Matches(check, "name=\"(\\w+)\" value=\"([^\"]*)\"").Cast<Match>()
				.Select(m => m.Groups[1].Value + "=" + Uri.EscapeDataString(WebUtility.HtmlDecode(m.Groups[2].Value))));
			// The hidden fields are HTML-decoded before they are sent again, so a name with quotes
			// arrives exactly as typed.
			string done = gw.Post("/" + page + "/", form).Text;
			Assert.Contains("投稿に成功しました", done);

			// The poster ID is four non-space characters, and the new post's dl uses it as its id.
			string id = Regex.Match(done, "ID:(\\S{4})").Groups[1].Value;
			Assert.Matches("<dl id=\"" + Regex.Escape(id) + "\".*<b>" + shown + "</b>.*確かめる本文", gw.Get("/" + page + "/").Text);
		}

		[Theory]
		[InlineData(WebType.TextOnlyBoard, "", 0)]				// 本文が空
		[InlineData(WebType.FileBoard, "大きい", 1024 * 1024 + 1)]	// 1MB を超えるファイル
		[InlineData(WebType.ImageBoard, "画像でない", 10)]			// 画像板に画像でないファイル
		public void BadPostsShowTheErrorPage(WebType type, string message, int size)
		{
			Guid page = gw.CreatePage("書き込めない板", type);
			var fields = new Dictionary<string, string> { { "name", "" }, { "trip", "" }, { "message", message }, { "check", "passed" } };
			// Every case sends a.png, so the image board rejects on the file content and not the
			// name. The file board case is 1,048,577 bytes, one byte over 1 MB.
			Response r = gw.PostMultipart("/" + page + "/", fields, "binary", "a.png", new byte[size]);

			Assert.Contains("書き込めませんでした", r.Text);
			// A rejected post must leave the page's cache file at zero bytes.
			Assert.Equal(0, new FileInfo(Path.Combine(gw.Folder, "Cache", page + ".dat")).Length);
		}

		[Fact]
		public void PostingLimitShowsTheRegulationPage()
		{
			Guid page = gw.CreatePage("連投するテキスト板", WebType.TextOnlyBoard);
			string ini = Path.Combine(gw.Folder, "Settings", "P2P.ini");
			// This sets 600 seconds between posts, so the second post falls inside the limit. The
			// file is deleted afterwards so other tests see no limit.
			File.WriteAllText(ini, "[P2P]\r\nPostInterval=600\r\n");
			try
			{
				Post(page, "一回目");
				// A quote in binary64 must come back HTML-escaped in the hidden field rather than
				// cut the value attribute short.
				string text = gw.Post("/" + page + "/", "name=&trip=&message=" + Uri.EscapeDataString("二回目") + "&check=passed&binary64=a%22b").Text;
				Assert.Contains("連投制限中", text);
				Assert.Contains("name=\"check\" value=\"Passed\"", text);
				Assert.Contains("name=\"binary64\" value=\"a&quot;b\"", text);
				// 確認ページも送られた binary をそのまま書きません
				Assert.Contains("name=\"binary64\" value=\"a&quot;b\"", gw.Post("/" + page + "/", "name=&trip=&message=x&binary=a%22b").Text);
				Assert.DoesNotContain("二回目", gw.Get("/" + page + "/").Text);
			}
			finally
			{
				File.Delete(ini);
			}
		}

		[Fact]
		public void AttachmentsAndThumbnailsAreServed()
		{
			Guid page = gw.CreatePage("添付の画像板", WebType.ImageBoard);
			byte[] png;
			using (Bitmap bmp = new Bitmap(320, 200))
			using (MemoryStream ms = new MemoryStream())
			{
				bmp.Save(ms, ImageFormat.Png);
				png = ms.ToArray();
			}
			PostFile(page, "a.png", png);
			// This second file's thumbnail is requested only after saving is turned off.
			PostFile(page, "b.png", png);
			string html = gw.Get("/" + page + "/").Text;
			string a = Regex.Match(html, "([0-9a-f-]{36})/a\\.thum\\.png").Groups[1].Value;
			string b = Regex.Match(html, "([0-9a-f-]{36})/b\\.thum\\.png").Groups[1].Value;

			Response file = gw.Get("/" + page + "/" + a + "/a.png");
			Assert.Equal(png, file.Body);
			Assert.NotNull(file.Header("Last-Modified"));

			Response thum = gw.Get("/" + page + "/" + a + "/a.thum.png");
			using (Bitmap bmp = new Bitmap(new MemoryStream(thum.Body)))
			{
				Assert.Equal(ImageFormat.Jpeg, bmp.RawFormat);
				// The 320×200 upload comes back as a 160×100 JPEG, half size with the 8:5 ratio
				// kept.
				Assert.Equal(new Size(160, 100), bmp.Size);
			}
			string saved = Path.Combine(BBSGenerator.ThumbnailDirectory, page.ToString(), a + ".jpg");
			Assert.True(File.Exists(saved));
			// Sending the saved thumbnail's own time as If-Modified-Since gives 304.
			Assert.Equal(304, gw.Get("/" + page + "/" + a + "/a.thum.png", "If-Modified-Since: " + File.GetLastWriteTimeUtc(saved).ToString("r")).Status);

			IniMgr.write("Gateway", "SaveThumbnail", "False");
			try
			{
				// The thumbnail is still a JPEG (first byte 0xFF), but no file is written for it.
				Assert.Equal(0xFF, gw.Get("/" + page + "/" + b + "/b.thum.png").Body[0]);
				Assert.False(File.Exists(Path.Combine(BBSGenerator.ThumbnailDirectory, page.ToString(), b + ".jpg")));
			}
			finally
			{
				// IniMgr is shared by the whole collection, so the default is restored even when
				// an assertion fails.
				IniMgr.write("Gateway", "SaveThumbnail", "True");
			}
		}

		[Fact]
		public void AbonTogglesAPost()
		{
			Guid page = gw.CreatePage("あぼ～んのテキスト板", WebType.TextOnlyBoard);
			Post(page, "隠すレス");
			string post = Regex.Match(gw.Get("/" + page + "/").Text, "abon\\.p2p\\?guids=([0-9a-f-]{36})").Groups[1].Value;

			Assert.Contains("あぼ～んリストを処理しました", gw.Get("/" + page + "/abon.p2p?guids=" + post).Text);
			Assert.DoesNotContain("隠すレス", gw.Get("/" + page + "/").Text);

			// Sending the same guid again takes it off the list, so the post shows again.
			gw.Post("/" + page + "/abon.p2p", "guids=" + post);
			Assert.Contains("隠すレス", gw.Get("/" + page + "/").Text);
		}

		[Fact]
		public void PageNotInTheCacheShowsNoCache()
		{
			Response r = gw.Get("/" + Guid.NewGuid() + "/");
			// A page that is not in the cache answers 200 with a message page, not 404.
			Assert.Equal(200, r.Status);
			Assert.Contains("キャッシュがありません", r.Text);
		}
	}
}
