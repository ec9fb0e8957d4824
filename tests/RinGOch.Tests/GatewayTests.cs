using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace RinGOch.Tests
{
	// the gateway pages without a page GUID, and the server rules
	[Collection("gateway")]
	public class GatewayTests
	{
		GatewayFixture gw;
		static Encoding sjis = Encoding.GetEncoding("shift-jis");

		public GatewayTests(GatewayFixture gw)
		{
			this.gw = gw;
		}

		static string E(string text)
		{
			return Uri.EscapeDataString(text);
		}

		static string Auth(string userPass)
		{
			return "Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(userPass));
		}

		// 書き込み(filename はWikiのページ名など)
		static Guid Post(Guid page, string body, string filename = "")
		{
			return Interface.PostToBbs(page, "名無し", body, "", null, filename);
		}

		Guid Board(string title)
		{
			return gw.CreatePage(title, WebType.TextOnlyBoard);
		}

		#region top, menu, list, rdf
		[Fact]
		public void TopShowsInfoAndUpdatedPages()
		{
			Guid id = Board("トップに出る板");
			Post(id, "更新");

			string text = gw.Get("/top.html").Text;
			Assert.Contains("P2P stand-in 1.0", text);
			Assert.Contains("<a href=\"" + id + "/l50\">トップに出る板</a>", text);
		}

		[Fact]
		public void MenuLinksEveryCategory()
		{
			string text = gw.Get("/menu.html").Text;
			foreach (string cate in WebCategories.Categories)
				Assert.Contains(">" + cate + "</a>", text);
			Assert.Equal(WebCategories.Categories.Length, Regex.Matches(text, "list.html\\?cate=").Count);
		}

		[Fact]
		public void ListFiltersSortsAndPages()
		{
			Guid board = Board("一覧の板qx");
			Guid wiki = gw.CreatePage("一覧のウィキqx", WebType.Wiki);
			string text = gw.Get("/list.html?fw=QX&sort=type&order=True").Text;
			Assert.True(text.IndexOf(board.ToString()) < text.IndexOf(wiki.ToString()));
			text = gw.Get("/list.html?fw=qx&sort=type&order=False").Text;
			Assert.True(text.IndexOf(wiki.ToString()) < text.IndexOf(board.ToString()));

			text = gw.Get("/list.html?fw=qx&ft=16").Text;
			Assert.Contains(wiki.ToString(), text);
			Assert.DoesNotContain(board.ToString(), text);
			Assert.DoesNotContain(board.ToString(), gw.Get("/list.html?fw=qx&cate=" + E("技術")).Text);
			Assert.Contains(board.ToString(), gw.Get("/list.html?fw=qx&fu=1&fm=1&cate=" + E("雑談")).Text);

			text = gw.Get("/list.html?fw=qx&sort=type&count=1").Text;
			Assert.Contains(board.ToString(), text);
			Assert.DoesNotContain(wiki.ToString(), text);
			Assert.Contains("start=1&amp;count=1\">次へ", text);
			Assert.DoesNotContain("前へ", text);
			text = gw.Get("/list.html?fw=qx&sort=type&count=1&start=1").Text;
			Assert.Contains(wiki.ToString(), text);
			Assert.Contains("start=0&amp;count=1\">前へ", text);
			Assert.DoesNotContain("次へ", text);
		}

		[Fact]
		public void RdfListsPages()
		{
			Guid id = Board("RSSに出る板");
			Response r = gw.Get("/index.rdf");
			Assert.Equal("text/xml", r.Header("Content-Type"));
			Assert.Contains("<rdf:li rdf:resource=\"http://127.0.0.1:" + gw.Port + "/" + id + "/l50\" />", r.Text);
			Assert.Contains("<title>RSSに出る板</title>", r.Text);
		}
		#endregion

		#region trip, search, export, threadinfo, all_threads
		[Fact]
		public void TripIsMadeAndStored()
		{
			string page = gw.Get("/trip.p2p").Text;
			string trip = Regex.Match(page, "◆(\\S+)</p>").Groups[1].Value;
			string key = WebUtility.HtmlDecode(Regex.Match(page, "<textarea[^>]*>(.*)</textarea>").Groups[1].Value);
			Assert.Equal(TextUtility.XmlToTrip(key), trip);
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(key);
				Assert.Equal(2048, rsa.KeySize);
			}

			Assert.Contains("◆" + trip, gw.Post("/trip.p2p", "privateKey=" + E(key)).Text);
			Assert.Contains(trip, Interface.GetTripList());
			Assert.Contains("登録できませんでした", gw.Post("/trip.p2p", "privateKey=").Text);
		}

		[Fact]
		public void SearchFindsBoardsWikisAndBlogs()
		{
			Post(Board("検索される板"), "りんごの探索語です");
			Guid wiki = gw.CreatePage("検索されるウィキ", WebType.Wiki);
			Post(wiki, "ウィキの探索語", "FrontPage");
			Guid blog = gw.CreatePage("検索されるブログ", WebType.Blog);
			gw.Post("/" + blog + "/post.p2p", "type=post&date=2024%2F01%2F02&title=" + E("記事") + "&text=" + E("ブログの探索語"));

			string text = gw.Get("/search.p2p?search=" + E("探索語") + "&textbbs=1&wiki=1&blog=1").Text;
			Assert.Contains("検索される板 [1レスヒット]", text);
			Assert.Contains("検索されるウィキ 「FrontPage」", text);
			Assert.Contains("検索されるブログ 「記事」", text);
			Assert.Contains("中 3 ページ", text);
			Assert.DoesNotContain("検索されるブログ", gw.Get("/search.p2p?search=" + E("探索語") + "&textbbs=1").Text);
		}

		[Fact]
		public void SearchReportsABadRegex()
		{
			Assert.Contains("name=\"search\"", gw.Get("/search.p2p").Text);
			Assert.Contains("不正な正規表現です", gw.Get("/search.p2p?search=(&textbbs=1").Text);
		}

		[Fact]
		public void ExportGivesRawBodies()
		{
			Guid board = Board("書き出す板");
			Guid post = Post(board, "<b>生の本文</b>");
			Guid wiki = gw.CreatePage("書き出すウィキ", WebType.Wiki);
			Post(wiki, "ウィキの生の本文", "ページA");

			Assert.Equal("<b>生の本文</b>", gw.Get("/export.p2p?guid=" + board + "&post=" + post).Text);
			Assert.Equal("ウィキの生の本文", gw.Get("/export.p2p?guid=" + wiki + "&name=" + E("ページA")).Text);
			Assert.Empty(gw.Get("/export.p2p?post=" + post).Body);
		}

		[Fact]
		public void ThreadInfoShowsOneOrAllPages()
		{
			Guid id = Board("情報を出す板");
			Assert.Contains("<span id=\"title\">情報を出す板</span>", gw.Get("/threadinfo.p2p?guid=" + id).Text);
			Response all = gw.Get("/threadinfo.p2p?type=all");
			Assert.Equal("text/plain; charset=utf-8", all.Header("Content-Type"));
			Assert.Contains("情報を出す板<>" + id + "<>テキスト掲示板<>雑談<>", all.Text);
			Assert.Contains("情報を出す板<>" + id + "\r\n", gw.Get("/threadinfo.p2p?type=short").Text);

			Assert.Equal("Error:パラメータが入っていません", gw.Get("/threadinfo.p2p").Text);
			Assert.Equal("Error:該当するGUIDが見つかりません", gw.Get("/threadinfo.p2p?guid=" + Guid.NewGuid()).Text);
		}

		[Fact]
		public void AllThreadsListsGuidAndTitle()
		{
			Guid id = Board("空白 のある板");
			Assert.Contains(id + "\t空白のある板\r\n", gw.Get("/all_threads.dat").Text.Replace(Environment.NewLine, "\r\n"));
		}
		#endregion

		#region cache tools, xml, files
		[Fact]
		public void CacheToolsDropDamagedCaches()
		{
			Assert.Contains("name=\"type\" value=\"restore\"", gw.Get("/cachetools.p2p").Text);
			Guid id = Board("壊れるテキスト板");
			File.WriteAllBytes(Path.Combine(gw.Folder, "Cache", id + ".dat"), new byte[] { 1, 2, 3, 4, 5 });

			Assert.Contains("壊れるテキスト板：" + id, gw.Get("/cachetools.p2p?type=restore").Text);
			Assert.False(Interface.IsCachedPage(id));
			Assert.Contains("問題は見つかりませんでした", gw.Get("/cachetools.p2p?type=restore").Text);
		}

		[Fact]
		public void XmlViewsListPagesAndPosts()
		{
			Guid id = Board("XMLの板");
			Post(id, "XMLの本文");
			Assert.Contains("<guid>" + id + "</guid>", gw.Get("/threads.xml").Text);
			Assert.Contains("<body>XMLの本文</body>", gw.Get("/" + id + "/thread.xml").Text);
		}

		[Fact]
		public void FilesAreServedAndUnknownPathsAreErrors()
		{
			Assert.Equal(File.ReadAllBytes(Path.Combine(gw.Folder, "template", "gateway", "threadinfostyles.css")), gw.Get("/threadinfostyles.css").Body);
			Assert.Contains("指定されたファイルが見つかりません", gw.Get("/no_such_file.html").Text);
		}
		#endregion

		#region manage, ignore, delete
		[Fact]
		public void ManageListsAndChangesManagedPages()
		{
			Guid id = Board("管理する板");
			Guid post = Post(id, "消される書き込み");
			Assert.Contains(">管理する板</a>", gw.Get("/manage.p2p").Text);
			Assert.Contains("消される書き込み", gw.Get("/manage.p2p?id=" + id).Text);

			Response r = gw.Post("/manage.p2p", "id=" + id + "&title=" + E("管理した板") + "&category=" + E("技術") + "&-" + post + "=delete");
			Assert.Contains("変更しました", r.Text);
			WebHeaderInfo h = WebCacheReader.ReadHeader(id);
			Assert.Equal("管理した板", h.Title);
			Assert.Equal("技術", h.Category);
			Assert.Equal(0, h.Posts);

			Assert.Equal("Not Found PageGuid", gw.Post("/manage.p2p", "id=" + Guid.NewGuid()).Text);
			gw.WithoutManagerKey(id, delegate
			{
				Assert.Contains("変更できませんでした: このページの管理鍵がありません", gw.Post("/manage.p2p", "id=" + id + "&title=x").Text);
			});
		}

		[Fact]
		public void ManageOfWikiAndBlog()
		{
			Guid wiki = gw.CreatePage("管理するウィキ", WebType.Wiki);
			Post(wiki, "管理される本文", "管理されるページ");
			Assert.Contains("manage_wiki.p2p?id=" + wiki, gw.Get("/manage.p2p?id=" + wiki).Text);
			Post(wiki, "太字の本文", "<b>太字</b>のページ");
			string list = gw.Get("/manage_wiki.p2p?id=" + wiki).Text;
			Assert.Contains("管理されるページ", list);
			Assert.Contains("<h3>&lt;b&gt;太字&lt;/b&gt;のページ</h3>", list);

			Guid blog = gw.CreatePage("管理するブログ", WebType.Blog);
			Response r = gw.Get("/manage.p2p?id=" + blog);
			Assert.Equal(302, r.Status);
			Assert.Equal("blogmgr.p2p?page=0&id=" + blog, r.Header("Location"));
		}

		[Fact]
		public void IgnoreAndDeleteDropPages()
		{
			Guid a = Board("無視する板1"), b = Board("無視する板2"), c = Board("無視する板3"), d = Board("キャッシュを消す板"), e = Board("後で無視する板");
			Assert.Contains("無視する板1 [" + a + "]<br>を無視リストに追加しました", gw.Post("/ignore.p2p", "guid=" + a + "&title=" + E("無視する板1")).Text);
			Assert.Contains("無視する板3 [" + c + "]", gw.Post("/ignore.p2p", "guids=" + b + "," + c + "&titles=" + E("無視する板2<>無視する板3")).Text);
			Assert.Contains("タイトル：&lt;b&gt;板&lt;/b&gt;<br>GUID：" + d + "<br>のキャッシュを削除しました", gw.Post("/delete.p2p", "guid=" + d + "&title=" + E("<b>板</b>")).Text);
			foreach (Guid id in new Guid[] { a, b, c, d })
				Assert.False(Interface.IsCachedPage(id));

			File.AppendAllText(Path.Combine(gw.Folder, "Settings", "IgnoreList.txt"), e + "\t後で無視する板\r\n");
			Assert.Contains("無視リストを再読み込みしました", gw.Post("/ignore.p2p", "action=reload").Text);
			Assert.False(Interface.IsCachedPage(e));
		}
		#endregion

		#region chat, 2ch
		[Fact]
		public void ChatPostsShowsAndServesIcons()
		{
			byte[] icon = { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
			File.WriteAllBytes(Path.Combine(gw.Folder, "Settings", "icons", "me.png"), icon);

			Response r = gw.Post("/chat.p2p", "room=testroom&icon=me.png&message=" + E("こんにちは"));
			Assert.Equal(302, r.Status);
			Assert.Equal("chat.p2p?room=testroom", r.Header("Location"));
			string page = sjis.GetString(gw.Get("/chat.p2p?room=testroom").Body);
			Assert.Contains("[me.png] こんにちは", page);
			Assert.Contains("<option value=\"me.png\">", page);

			string hash = BitConverter.ToString(SHA1.Create().ComputeHash(icon)).Replace("-", "");
			Response png = gw.Get("/chat.p2p?hash=" + hash);
			Assert.Equal("image/png", png.Header("Content-Type"));
			Assert.Equal(icon, png.Body);
		}

		[Fact]
		public void BbsMenuAddsCategoriesToTheFetchedMenu()
		{
			TcpListener menu = new TcpListener(IPAddress.Loopback, 0);
			menu.Start();
			Task serve = Task.Run(delegate
			{
				using (TcpClient client = menu.AcceptTcpClient())
				{
					NetworkStream s = client.GetStream();
					StreamReader reader = new StreamReader(s, Encoding.ASCII);
					while (reader.ReadLine() != "") { }
					byte[] body = sjis.GetBytes("<HTML><BODY><B>外の板</B><BR><A HREF=http://127.0.0.1/a/>板A</A><br></BODY></HTML>");
					byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + body.Length + "\r\n\r\n");
					s.Write(head, 0, head.Length);
					s.Write(body, 0, body.Length);
				}
			});
			IniMgr.write("bbsmenu", "url", "http://127.0.0.1:" + ((IPEndPoint)menu.LocalEndpoint).Port + "/bbsmenu.html");
			try
			{
				string text = sjis.GetString(gw.Get("/bbsmenu.html").Body);
				Assert.True(serve.Wait(5000));
				Assert.StartsWith("<HTML><BODY><B>外の板</B><BR><A HREF=http://127.0.0.1/a/>板A</A><BR><BR><B>RinGOch</B><BR>", text);
				Assert.Contains("<A HREF=http://127.0.0.1:" + gw.Port + "/" + HttpUtility.UrlEncode("雑談") + "/>雑談</A><br>", text);
				Assert.EndsWith("<br></BODY></HTML>", text);
			}
			finally
			{
				IniMgr.write("bbsmenu", "url", "");
				menu.Stop();
			}
		}

		[Fact]
		public void TwoChSubjectDatAndPost()
		{
			Guid id = Board("2ch互換の板");
			Assert.Equal("", sjis.GetString(gw.Get("/" + E("雑談") + "/dat/" + id + ".dat").Body));
			Post(id, "最初の書き込み");
			Assert.Contains(id + ".dat<>2ch互換の板 (1)", sjis.GetString(gw.Get("/" + E("雑談") + "/subject.txt").Body));
			Assert.Contains(id + ".dat<>", sjis.GetString(gw.Get("/" + E("すべて") + "/subject.txt").Body));
			Assert.DoesNotContain(id + ".dat<>", sjis.GetString(gw.Get("/" + E("技術") + "/subject.txt").Body));

			Response r = gw.Post("/test/bbs.cgi", "bbs=x&key=" + id + "&from=" + E("書いた人") + "&message=" + E("二番目の書き込み"));
			Assert.Equal("投稿成功", sjis.GetString(r.Body));
			gw.Post("/test/bbs.cgi", "bbs=x&key=" + id + "&from=&message=" + E("名前の無い書き込み"));
			string dat = sjis.GetString(gw.Get("/" + E("雑談") + "/dat/" + id + ".dat").Body);
			Assert.Matches("^名無し<><>[^\n]*<>最初の書き込み<>2ch互換の板\r?\n", dat);	// 1行目はスレッドの題名で終わる
			Assert.Contains("書いた人<><>", dat);
			Assert.Contains("<>二番目の書き込み<>", dat);
			Assert.Equal(2, Regex.Matches(dat, "^名無し<><>", RegexOptions.Multiline).Count);
			Assert.Equal("エラー", sjis.GetString(gw.Post("/test/bbs.cgi", "key=" + Guid.NewGuid() + "&message=x").Body));
		}
		#endregion

		#region server rules
		[Fact]
		public void BasicAuthenticationAnswers401()
		{
			string pass = HttpServerSetting.BasicPassword;
			HttpServerSetting.BasicPassword = "user:pass";
			try
			{
				HttpServerSetting.AlwaysAuthorize = true;
				Response r = gw.Get("/top.html");
				Assert.Equal(401, r.Status);
				Assert.Equal("Basic realm=\"RinGOchArea\"", r.Header("WWW-Authenticate"));
				Assert.Equal(401, gw.Get("/top.html", Auth("user:wrong")).Status);
				Assert.Equal(200, gw.Get("/top.html", Auth("user:pass")).Status);
				HttpServerSetting.AlwaysAuthorize = false;

				HttpServerSetting.AuthorizeLocalAccess = true;
				Assert.Equal(200, gw.Get("/top.html").Status);
				Assert.Equal(401, gw.Get("/trip.p2p").Status);
				Assert.Equal(200, gw.Get("/trip.p2p", Auth("user:pass")).Status);
				HttpServerSetting.AuthorizeLocalAccess = false;

				HttpServerSetting.PublicMode = true;
				Assert.Equal(200, gw.Get("/trip.p2p").Status);
			}
			finally
			{
				HttpServerSetting.AlwaysAuthorize = false;
				HttpServerSetting.AuthorizeLocalAccess = false;
				HttpServerSetting.PublicMode = false;
				HttpServerSetting.BasicPassword = pass;
			}
		}

		[Fact]
		public void TextIsGzippedWhenAsked()
		{
			HttpServerSetting.UseGzipDeflate = true;
			try
			{
				Response r = gw.Get("/top.html", "Accept-Encoding: gzip");
				Assert.Equal("gzip", r.Header("Content-Encoding"));
				using (StreamReader reader = new StreamReader(new GZipStream(new MemoryStream(r.Body), CompressionMode.Decompress)))
					Assert.Contains("P2P stand-in 1.0", reader.ReadToEnd());
				Assert.Null(gw.Get("/top.html").Header("Content-Encoding"));
				Assert.Null(gw.Get("/certification.png", "Accept-Encoding: gzip").Header("Content-Encoding"));
			}
			finally
			{
				HttpServerSetting.UseGzipDeflate = false;
			}
		}

		[Fact]
		public void AccessLogIsWrittenWhenLogging()
		{
			HttpServerSetting.LoggingMode = true;
			try
			{
				gw.Get("/top.html?logged=1");
			}
			finally
			{
				HttpServerSetting.LoggingMode = false;
			}
			string log = Path.Combine(HttpServerSetting.LogFilePath, DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Contains("\"GET /top.html?logged=1 HTTP/1.0 \" 200 ", File.ReadAllText(log));
		}

		[Fact]
		public void HeadHasNoBodyAndOtherMethodsAre405()
		{
			Response head = gw.Request("HEAD", "/top.html", null, null);
			Assert.Equal(200, head.Status);
			Assert.NotEqual("0", head.Header("Content-Length"));
			Assert.Empty(head.Body);
			Assert.Equal(405, gw.Request("DELETE", "/top.html", null, null).Status);
		}

		[Fact]
		public void EmptyPostIsAnsweredWhileTheConnectionStaysOpen()
		{
			using (TcpClient client = new TcpClient("127.0.0.1", gw.Port))
			{
				client.ReceiveTimeout = 5000;
				byte[] head = Encoding.ASCII.GetBytes("POST /trip.p2p HTTP/1.0\r\nContent-Type: application/x-www-form-urlencoded\r\nContent-Length: 0\r\n\r\n");
				client.GetStream().Write(head, 0, head.Length);
				MemoryStream answer = new MemoryStream();
				client.GetStream().CopyTo(answer);
				Assert.Contains("登録できませんでした", new Response(answer.ToArray()).Text);
			}
		}

		[Fact]
		public void MimeTypeComesFromTheExtension()
		{
			Assert.Equal("text/css", gw.Get("/default.css").Header("Content-Type"));
		}
		#endregion
	}
}
