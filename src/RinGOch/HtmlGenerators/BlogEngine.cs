/*
 * Serves a blog whose content is stored as board posts. Each call reloads all posts of one blog
 * and sorts them into entries, comments, trackbacks, keys, uploaded files and named setting posts,
 * then renders HTML, CSS, RSS or raw file bytes from the templates under template\blog. Process
 * handles writes (preview, new entry, upload, setting, comment, trackback ping) by calling
 * Interface.PostToBbs and ReadCache.Clear, then redirects by throwing HttpException 302. Generate
 * routes GET paths to page builders on a per-request BlogEngine instance, whose shared _temp_base
 * must be completed by GenerateBaseTemplate before a page method copies it. GenerateManagePage and
 * ProcessManage form an authorised admin area that deletes posts by GUID through
 * Interface.ManagePage. Edits are new posts: ReadBlogCache keeps one post per day and title, or
 * per setting name, and drops the rest.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using RinGOch.WikiEngine;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// Per-request renderer holding one blog's sorted data and its prepared templates; the static
	/// members handle routing, posting, authorisation, admin pages and the holiday table used by
	/// the calendar.
	/// </summary>
	public class BlogEngine
	{
		/// <summary>
		/// Used with the invariant culture: full month name, two-digit day, a comma and a
		/// four-digit year.
		/// </summary>
		static readonly string DateFormat1 = "MMMM dd,yyyy";
		/// <summary>
		/// The escaped slashes stay literal whatever the culture's date separator, so this
		/// yyyy/MM/dd form is stable in URLs, post subjects and form values that are parsed back.
		/// </summary>
		static readonly string DateFormat2 = @"yyyy\/MM\/dd";
		/// <summary>
		/// Twelve-hour clock with an AM/PM marker, formatted with the invariant culture;
		/// TimeFormat2 is the 24-hour form with the current culture.
		/// </summary>
		static readonly string TimeFormat1 = @"hh\:mm tt";
		static readonly string TimeFormat2 = @"HH\:mm";

		/// <summary>
		/// Templates read once per instance and already passed through ReplaceBaseTemplate;
		/// _temp_base is the page shell holding &amp;contents; and is rewritten first by the
		/// constructor and then by GenerateBaseTemplate.
		/// </summary>
		string _temp_base;
		string _temp_post;
		string _temp_post_head;
		string _temp_comm;
		string _temp_comm_head;
		string _temp_form;
		string _temp_new_post;
		string _temp_trackback;
		string _temp_trackback_head;
		string _temp_navi;
		string _local;

		/// <summary>
		/// Data of one blog as sorted and deduplicated by ReadBlogCache; page methods read it, and
		/// GenerateComment rewrites a comment's text in place.
		/// </summary>
		WebHeaderInfo _header;
		BlogData[] _blogData;
		BlogTrackbackData[] _blogTrackbacks;
		BlogKeyData[] _blogKeys;
		BlogFileData[] _blogFiles;

		/// <summary>
		/// Setting posts chosen by title in ReadBlogCache; each is null when the blog has no post
		/// of that name.
		/// </summary>
		BlogMgrData _blogAbout;
		BlogMgrData _blogCSS;
		BlogMgrData _blogDesc;
		BlogMgrData _blogMenu;
		BlogMgrData _blogHeader;

		BlogCommentData[] _blogComments;
		StringDictionary _params;

		/// <summary>
		/// Entry point for form submissions and trackback pings. The branch comes from
		/// param["type"] and, when that is absent, from the number of '/'-separated parts in _path.
		/// Successful writes end by throwing HttpException 302 rather than returning, so callers
		/// must let that exception through; failures return an error page or, for pings, an XML
		/// response body.
		/// </summary>
		public static byte[] Process(WebHeaderInfo info, StringDictionary param)
		{
			if (param["type"] != null && param["type"].ToLower() == "preview") 
			{
				// プレビュー
				string _mime;
				// Preview saves nothing: it renders through Generate with a throwaway mime and an
				// empty response dictionary, and Generate builds the preview page when _filename
				// is post.p2p and type is preview.
				return Generate(info, param, out _mime , "" ,new StringDictionary());
			}
			else if (param["type"] != null && param["type"].ToLower() == "post") 
			{
				// 記事新規投稿
				bool authority = HttpServer.HasAuthority(param);

				BlogData[] data;
				BlogCommentData[] comm;
				BlogTrackbackData[] trackbacks;
				BlogKeyData[] keys;
				BlogFileData[] files;
				BlogMgrData about;
				BlogMgrData css;
				BlogMgrData desc;
				BlogMgrData menu;
				BlogMgrData head;
				BlogMgrData base_template;
				// The blog's stored keys are needed before authorisation, because
				// HasNewPostAuthority and CopyTempTrip both try to decrypt a stored BlogKeyData
				// with the request's Basic password.
				ReadBlogCache(info, out data, out comm, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);

				// When HttpServer.HasAuthority refuses, blog-level rights are tried: a local key
				// file whose modulus matches the blog's public key, or a Basic password that
				// decrypts one of the blog's stored keys.
				if (!authority) 
					authority = HasNewPostAuthority(param, info, keys);
				
				if (authority)
				{
					// 認証成功
					string tempFile = "";
					// The try/finally removes the temporary key file written by CopyTempTrip on
					// every exit, including the 302 HttpException thrown on success and the early
					// error returns.
					try
					{
						// _authorization ヘッダからパスワードを抽出して解読
						tempFile = CopyTempTrip(Encoding.ASCII.GetString(info.Trip), info.GUID, param, info, keys);

						// An upload is recognised by the presence of the file key alone, so it
						// takes precedence over the date-based routing even when a date is also
						// sent.
						if (param.ContainsKey("file"))
						{
							// ファイル投稿
							byte[] file = Convert.FromBase64String(param["file"]);
							// Both bounds are inclusive: an empty decode is refused, while exactly
							// 1,048,576 bytes (1024 * 1024) is still accepted.
							if (file.Length > 0 && file.Length <= 1024 * 1024)
							{
								// 投稿
								Guid guid = Interface.PostToBbs(info.GUID, "", "", TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip)), file, "file" + '\0' + Path.GetFileName(param["filename"]));
								if (guid == Guid.Empty) return ErrorHtml.Generate("投稿に失敗しました。連続投稿規制がかかっているかもしれません", null);
								// Clearing the read cache after each successful post makes the
								// next render reload the blog with the new post in it.
								ReadCache.Clear(info.GUID);
								throw new HttpException(302, "Found", "Location", "index.html");
							}
							else
							{
								return ErrorHtml.Generate("ファイルサイズは1バイト以上、1MB以下である必要があります", null);
							}
						}
						else if (param["date"].ToLower() == "base" || param["date"].ToLower() == "head" || param["date"].ToLower() == "about" || param["date"].ToLower() == "css" || param["date"].ToLower() == "desc" || param["date"].ToLower() == "menu")
						{
							Interface.PostToBbs(info.GUID, "", param["text"], TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip)), null, param["date"]);
							ReadCache.Clear(info.GUID);
							throw new HttpException(302, "Found", "Location", "index.html");
						}
						else
						{
							// 日付
							DateTime date;
							// DateTime.Parse uses the current culture; a date that cannot be
							// parsed gives the error page and nothing is posted.
							try
							{
								date = DateTime.Parse(param["date"]);
							}
							catch
							{
								return ErrorHtml.Generate("日付が認識できません", null);
							}

							// 本文投稿
							string subject = date.ToString(DateFormat2) + '\0' + param["title"];
							Interface.PostToBbs(info.GUID, "", param["text"], TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip)), null, subject);
							ReadCache.Clear(info.GUID);

							// TrackBack Ping 送信
							// パラメータのチェックはBlogEngine内部で行うものとする
							if (param["trackback"] != null && param["trackback"] != "" && param["trackback"].Length > 32)
							{
								try
								{
									// A transient BlogData with an empty Id mirrors the new entry
									// so GetClearText can render its body into the excerpt without
									// rereading the cache.
									BlogData blog = new BlogData();
									blog.Body = param["text"];
									blog.Date = date;
									blog.Id = Guid.Empty;
									blog.Title = param["title"];
									blog.Posted = DateTime.Now;

									string trackbackURI = param["trackback"].TrimEnd(' ', '　').ToLower();
									if (trackbackURI.StartsWith("http://"))
									{
										trackbackURI = trackbackURI.Substring(7);
									}

									trackbackURI = trackbackURI.Substring(trackbackURI.IndexOf("/") + 1);
									Guid guid = new Guid(trackbackURI.Substring(0, trackbackURI.IndexOf("/")));
									trackbackURI = trackbackURI.Substring(trackbackURI.IndexOf("/") + 1);
									string[] dates = trackbackURI.Split('/');
									// The DateTime is built only to validate the path: an
									// impossible year, month or day throws, and the catch below
									// reports that the trackback URI was not recognised.
									new DateTime(int.Parse(dates[0]), int.Parse(dates[1]), int.Parse(dates[2]));

									// Local TrackBack
									WebHeaderInfo ref_info = WebCacheReader.ReadHeader(guid);
									if (ref_info == null) throw new Exception();

									StringDictionary p = new StringDictionary();
									p.Add("title", param["title"]);
									p.Add("excerpt", GetClearText(info, blog));
									// The url keeps the &local; marker unexpanded, because the
									// receiving branch stores only pings whose url still contains
									// it.
									p.Add("url", "&local;" + info.GUID.ToString() + "/" + date.ToString(@"yyyy\/MM\/dd\/") + BlogData.GetTitleHash(param["title"]));
									p.Add("blog_name", info.Title);
									// _path is rebuilt as /guid/yyyy/MM/dd/hash, which splits into
									// six parts with an empty first one, and no type key is set,
									// so the recursive Process call takes the trackback branch for
									// the target blog.
									p.Add("_path", "/" + ref_info.GUID.ToString() + "/" + trackbackURI);

									// The XML returned by the recursive call is discarded; a
									// refused ping does not stop the redirect below.
									Process(ref_info, p);
								}
								catch
								{
									return ErrorHtml.Generate("TrackbackURIを認識できませんでした", null);
								}
							}

							throw new HttpException(302, "Found", "Location", "index.html");
						}
					}
					finally
					{
						// Deletion failures are ignored so that they cannot replace the redirect
						// or error result already on its way out.
						try
						{
							File.Delete(tempFile);
						}
						catch
						{
						}
					}
				}
				else
				{
					// The shared 401 exception is thrown, as for the editor page, so the browser
					// can ask for credentials.
					throw HttpException.UnauthorizedException;
				}
			}
			else if (param["type"] != null && param["type"].ToLower() == "comment") 
			{
				// Comments are tied to their entry by day and title, not by id, so the date and
				// title posted back by the comment form must match the entry exactly for
				// ExtractComments to show them.
				DateTime date;
				try
				{
					date = DateTime.Parse(param["date"]);
				}
				catch
				{
					return ErrorHtml.Generate("日付が認識できません", null);
				}

				param["author"] = param["author"].Trim();
				// A blank author is replaced with the default name, and text longer than 2000
				// characters is cut to its first 2000 before posting.
				if (param["author"] == "") param["author"] = "名無し";
				if (param["text"].Length > 2000) param["text"] = param["text"].Substring(0, 2000);
				// The subject joins the raw date string and the title with NUL; the trip value is
				// forwarded as received.
				Interface.PostToBbs(info.GUID, param["author"], param["text"], param["trip"], null, param["date"] + '\0' + param["title"]);
				ReadCache.Clear(info.GUID);
				// The redirect is relative, yyyy/MM/dd/<title hash>#comments, which lands on the
				// entry page at its comment list.
				throw new HttpException(302, "Found", "Location", date.ToString(@"yyyy\/MM\/dd\/") + BlogData.GetTitleHash(param["title"]) + "#comments");
			}
			else if (param["_path"].Split('/').Length == 6)
			{
				// トラックバック
				string[] temp = param["_path"].Split('/');

				try
				{
					// temp[2] to temp[4] are year, month and day, and the last part is the title
					// hash used by ExtractBlog below.
					DateTime date = new DateTime(int.Parse(temp[2]), int.Parse(temp[3]), int.Parse(temp[4]));

					// The same path is parsed again in the URI form used for outgoing pings; the
					// Guid is built only so a malformed id throws, and entryDate is the date
					// actually used to look up the entry.
					string remoteURI = param["_path"].TrimEnd(' ', '　').ToLower();
					if (remoteURI.StartsWith("http://"))
					{
						remoteURI = remoteURI.Substring(7);
					}

					remoteURI = remoteURI.Substring(remoteURI.IndexOf("/") + 1);
					new Guid(remoteURI.Substring(0, remoteURI.IndexOf("/")));
					remoteURI = remoteURI.Substring(remoteURI.IndexOf("/") + 1);
					string[] dates = remoteURI.Split('/');
					DateTime entryDate = new DateTime(int.Parse(dates[0]), int.Parse(dates[1]), int.Parse(dates[2]));

					BlogData[] data;
					BlogCommentData[] comm;
					BlogTrackbackData[] trackbacks;
					BlogKeyData[] keys;
					BlogFileData[] files;
					BlogMgrData about;
					BlogMgrData css;
					BlogMgrData desc;
					BlogMgrData menu;
					BlogMgrData head;
					BlogMgrData base_template;
					// The blog's header is read afresh from WebCacheReader for info.GUID before
					// its posts are loaded and sorted.
					ReadBlogCache(WebCacheReader.ReadHeader(info.GUID), out data, out comm, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);
					// A ping for a day and hash with no entry throws into the catch, which answers
					// with the XML error response.
					BlogData blog = ExtractBlog(data, entryDate, temp[temp.Length - 1]);
					if (blog == null) throw new Exception();

					// Excerpts are capped at 256 characters, and CR, LF and NUL are removed from
					// title, url and blog_name because NUL separates the fields stored in the
					// post's name and subject.
					if (param["excerpt"].Length > 256) param["excerpt"] = param["excerpt"].Substring(0, 256);

					if (param["title"] != null) param["title"] = param["title"].Replace("\r", "").Replace("\n", "").Replace("\0", "");
					if (param["url"] != null) param["url"] = param["url"].Replace("\r", "").Replace("\n", "").Replace("\0", "");
					if (param["blog_name"] != null) param["blog_name"] = param["blog_name"].Replace("\r", "").Replace("\n", "").Replace("\0", "");

					// ローカルからのTrackBack
					if (param["url"] == null || param["url"].IndexOf("&local;") < 0) return HttpServerSetting.HtmlEncoding.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<response>\r\n<error>1</error>\r\n<message>Invalid Trackback URL</message>\r\n</response>");
					// The entry's own title is attached so ExtractTrackbacks can later match the
					// ping by day and this title.
					param.Add("entry_title", blog.Title);

					// Stored as name blog_name NUL title, body excerpt, and subject day NUL url
					// NUL entry title.
					Interface.PostToBbs(info.GUID, param["blog_name"] + "\0" + param["title"], param["excerpt"], "", null, date.ToString(DateFormat2) + "\0" + param["url"] + "\0" + param["entry_title"]);
					ReadCache.Clear(info.GUID);

					// 正常
					return HttpServerSetting.HtmlEncoding.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<response>\r\n<error>0</error>\r\n</response>");
				}
				catch
				{
					// XMLでエラーを返す必要があります。
					return HttpServerSetting.HtmlEncoding.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<response>\r\n<error>1</error>\r\n<message>Invalid Trackback URL</message>\r\n</response>");
				}
			}
			else
			{
				return ErrorHtml.Generate("サポートしていません", null);
			}
		}

		// 投稿キーのコピー
		private static string CopyTempTrip(string publicKey, Guid id, StringDictionary param, WebHeaderInfo info, BlogKeyData[] keys)
		{
			// Finds a key for this blog whose Modulus equals the one in publicKey and writes one
			// line of it to trip\blogtemp_<id>.xml, returning that path. Local files under
			// Settings\ManagedThreads are tried first, comparing each file's second line; failing
			// that, the Basic password from _authorization decrypts a stored BlogKeyData and its
			// second line is written. An empty string means no key was found.
			publicKey = TextUtility.GetMiddleRangeString(publicKey, "<Modulus>", "</Modulus>");
			string[] files = new string[0];
			// A missing directory leaves the list empty, so the search goes straight to the
			// password route.
			if (Directory.Exists(Path.Combine(Environment.CurrentDirectory, @"Settings\ManagedThreads\"))) files = Directory.GetFiles(Path.Combine(Environment.CurrentDirectory, @"Settings\ManagedThreads\"), "*.dat");
			string tempFile = Path.Combine(Environment.CurrentDirectory, @"trip\blogtemp_" + id.ToString() + ".xml");

			foreach (string s in files)
			{
				// A key file that cannot be read or parsed is skipped by the empty catch and the
				// next file is tried.
				try
				{
					using (StreamReader sr = new StreamReader(s))
					{
						// The first line is skipped; only the second line is compared and copied
						// into the temporary file.
						sr.ReadLine();
						string temp = sr.ReadLine();
						string modulus = TextUtility.GetMiddleRangeString(temp, "<Modulus>", "</Modulus>");
						if (modulus == publicKey)
						{
							using (StreamWriter sw = new StreamWriter(tempFile))
							{
								sw.WriteLine(temp);
								// Returning inside the using blocks still flushes and closes the
								// writer before the path reaches the caller.
								return tempFile;
							}
						}
					}
				}
				catch (Exception)
				{
				}
			}

			// _authorization ヘッダから管理鍵持ちを抽出
			if (param.ContainsKey("_authorization"))
			{
				string up = param["_authorization"].Trim();
				// スペースが入っていたりはしないはずなので、Trim()しかかけない
				up = up.Substring(up.ToLower().IndexOf("basic") + 5);
				// Everything after the word basic, found case-insensitively, is Base64-decoded;
				// Convert.FromBase64String ignores the leading space, and the result is the
				// user:pass text in the system default encoding.
				string userpass = Encoding.Default.GetString(Convert.FromBase64String(up));

				// SearchManageKey returns the whole decrypted key text or an empty string, so an
				// empty result ends the search with no file written.
				string temp = SearchManageKey(info, userpass, keys);
				if (temp != "")
				{
					using (StringReader sr = new StringReader(temp))
					{
						sr.ReadLine();
						string val = sr.ReadLine();
						using (StreamWriter sw = new StreamWriter(tempFile))
						{
							sw.WriteLine(val);
							return tempFile;
						}
					}
				}
				else
				{
					return "";
				}
			}
			else
			{
				return "";
			}
		}

		public static void SendTrackbackPingToLocal(string trackbackURI, string title, string excerpt, string url, string blog_name, string entryTitle)
		{
			trackbackURI = trackbackURI.ToLower();
			if (trackbackURI.StartsWith("http://"))
			{
				trackbackURI = trackbackURI.Substring(7);
			}

			trackbackURI = trackbackURI.Substring(trackbackURI.IndexOf("/") + 1);
			Guid guid = new Guid(trackbackURI.Substring(0, trackbackURI.IndexOf("/")));
			trackbackURI = trackbackURI.Substring(trackbackURI.IndexOf("/") + 1);

			WebHeaderInfo ref_info = WebCacheReader.ReadHeader(guid);
			if (ref_info == null) return;
			
			string[] dates = trackbackURI.Split('/');
			// Built only so an impossible year, month or day throws before anything is sent.
			new DateTime(int.Parse(dates[0]), int.Parse(dates[1]), int.Parse(dates[2]));

			StringDictionary p = new StringDictionary();
			p.Add("title", title);
			p.Add("excerpt", excerpt);
			p.Add("url", url);
			p.Add("entry_title", entryTitle);
			p.Add("blog_name", blog_name);
			p.Add("_path", "/" + ref_info.GUID.ToString() + "/" + trackbackURI);

			Process(ref_info, p);
		}

		/// <summary>
		/// Routes a GET by splitting _path on '/': six parts ending in index.html give a day page,
		/// six parts ending in lowercase hex give an entry, five parts ending in index.html give a
		/// month, post.p2p gives the editor or preview, a files part gives a stored upload, three
		/// parts give the fixed top-level names, and anything else gives the main page. mime starts
		/// as text/html and changes only for CSS, text, RDF and file responses.
		/// </summary>
		public static byte[] Generate(WebHeaderInfo info, StringDictionary param, out string mime, string trace_id, StringDictionary response)
		{
			mime = "text/html";
			try
			{
				string[] path = param["_path"].Split('/');
				// MinValue remains when the header is absent or cannot be parsed, so the 304 check
				// below only matches a file posted at that same instant.
				DateTime modifiedSince = DateTime.MinValue;

				// ヘッダ読み込み
				BlogData[] data;
				BlogCommentData[] comm;
				BlogTrackbackData[] trackbacks;
				BlogKeyData[] keys;
				BlogFileData[] files;
				BlogMgrData about;
				BlogMgrData css;
				BlogMgrData desc;
				BlogMgrData menu;
				BlogMgrData head;
				BlogMgrData base_template;
				// The blog is reloaded on every request, and the BlogEngine built next reads all
				// templates once; each route that renders a page calls GenerateBaseTemplate before
				// the page method copies _temp_base.
				ReadBlogCache(info, out data, out comm, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);

				// エンジンインスタンス
				BlogEngine engine = new BlogEngine(info, data, comm, trackbacks, keys, files, about, css, desc, menu, head, base_template, param);

				// クライアント側のキャッシュ日付
				try
				{
					if (param.ContainsKey("_If-Modified-Since"))
					{
						modifiedSince = DateTime.Parse(param["_If-Modified-Since"]);
					}
				}
				catch
				{
				}

				// For example /<guid>/yyyy/MM/dd/index.html splits into an empty first part, the
				// guid, year, month, day and index.html.
				if (path.Length == 6 && path[5].ToLower() == "index.html")
				{
					// Any failure on this route, including an impossible date such as a thirteenth
					// month, is reported as an invalid date format.
					try
					{
						// index.html
						DateTime date = new DateTime(int.Parse(path[2]), int.Parse(path[3]), int.Parse(path[4]));
						engine.GenerateBaseTemplate(date);
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateDailyPage(date));
					}
					catch
					{
						return ErrorHtml.Generate("指定された日付は無効な形式です", null);
					}
				}
				else if (path.Length == 6 && IsTitleHash(path[5]))
				{
					// index.html is tested first; an empty last part also passes IsTitleHash, so
					// /guid/yyyy/MM/dd/ reaches the entry page and shows that no entry was found.
					try
					{
						// Entry Page
						DateTime date = new DateTime(int.Parse(path[2]), int.Parse(path[3]), int.Parse(path[4]));
						engine.GenerateBaseTemplate(date);
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateEntryPage(date, path[5]));
					}
					catch
					{
						return ErrorHtml.Generate("指定された日付は無効な形式です", null);
					}
				}
				else if (path.Length == 5 && path[4].ToLower() == "index.html")
				{
					try
					{
						// Monthly Page
						DateTime date = new DateTime(int.Parse(path[2]), int.Parse(path[3]), 1);
						engine.GenerateBaseTemplate(date);
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateMonthlyPage(date));
					}
					catch
					{
						return ErrorHtml.Generate("指定された日付は無効な形式です", null);
					}
				}
				else if (param["_filename"].ToLower() == "post.p2p")
				{
					// New post page
					engine.GenerateBaseTemplate(DateTime.Now);
					if (param["type"] != null && param["type"].ToLower() == "preview")
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GeneratePreviewPage(param));
					else
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateNewPostPage(param));
				}
				else if (path[path.Length - 2].ToLower() == "files")
				{
					// File Viewing Page
					foreach (BlogFileData file in files)
					{
						// With files as the second-to-last part, as in /guid/files/name.png, the
						// stored upload with that name is served, compared case-insensitively;
						// ReadBlogCache has already left one upload per name.
						if (file.FileName.ToLower() == path[path.Length - 1].ToLower())
						{
							// Comparing date, hour, minute and second separately ignores
							// sub-second ticks, which the header cannot carry; equality answers
							// 304 through a thrown HttpException.
							if (file.Posted.Date == modifiedSince.Date && file.Posted.Hour == modifiedSince.Hour && file.Posted.Minute == modifiedSince.Minute && file.Posted.Second == modifiedSince.Second)
								throw new HttpException(304, "Not Modified");

							// Last-Modified is written in UTC as ddd, dd MMM yyyy HH:mm:ss
							// followed by GMT, with invariant day and month names.
							response.Add("Last-Modified", file.Posted.ToUniversalTime().ToString("ddd, dd MMM yyyy HH\\:mm\\:ss ", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "GMT");
							// The response type comes from the stored file name through
							// HttpServer.GetMimeType.
							mime = HttpServer.GetMimeType(file.FileName);
							return file.RawData;
						}
					}

					return ErrorHtml.Generate("ファイルが見つかりません。以下の点をご確認ください\r\n\r\n１．キャッシュが届いていない可能性があります。しばらく時間をおいてからリロードしてみてください。\r\n２．URLが間違っている可能性があります。URLを再度ご確認ください", null);
				}
				else if (path.Length == 3)
				{
					// Three parts means /guid/name: the names below are served as listed, and any
					// other name, including an empty one from /guid/, renders the main page.
					engine.GenerateBaseTemplate(DateTime.Now);
					if (path[2].ToLower() == "about.html")
					{
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateAboutPage());
					}
					else if (path[2].ToLower() == "trackbacks.html")
					{
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateAllTrackbacks());
					}
					else if (path[2].ToLower() == "index.rdf")
					{
						// RSS
						mime = HttpServer.GetMimeType(path[2]);
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateRssRdf());
					}
					else if (path[2].ToLower() == "styles.css" || path[2].ToLower() == "styles.txt")
					{
						mime = HttpServer.GetMimeType(path[2]);
						// Without a posted css setting the bundled stylesheet is sent; a posted
						// one is passed through HtmlTool.CancelDangerCSS first.
						if (css == null)
							return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\styles.css"));
						return HttpServerSetting.HtmlEncoding.GetBytes(HtmlTool.CancelDangerCSS(css.Body));
					}
					else if (path[2].ToLower() == "about.txt")
					{
						mime = HttpServer.GetMimeType(path[2]);
						// A missing setting is served as an empty body, so the raw .txt views
						// still answer.
						if (about == null) return new byte[0];
						return HttpServerSetting.HtmlEncoding.GetBytes(about.Body);
					}
					else if (path[2].ToLower() == "desc.txt")
					{
						mime = HttpServer.GetMimeType(path[2]);
						if (desc == null) return new byte[0];
						return HttpServerSetting.HtmlEncoding.GetBytes(desc.Body);
					}
					else if (path[2].ToLower() == "menu.txt")
					{
						mime = HttpServer.GetMimeType(path[2]);
						if (menu == null) return new byte[0];
						return HttpServerSetting.HtmlEncoding.GetBytes(menu.Body);
					}
					else
					{
						return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateMainPage());
					}
				}
				else
				{
					engine.GenerateBaseTemplate(DateTime.Now);
					return HttpServerSetting.HtmlEncoding.GetBytes(engine.GenerateMainPage());
				}
			}
			catch (HttpException)
			{
				// HttpException carries redirects, 304 and 401 and must reach the server
				// unchanged; every other exception becomes an error page with the exception
				// attached.
				throw;
			}
			catch (Exception e)
			{
				return ErrorHtml.Generate("BlogEngine Internal Error", e);
			}
		}

		/// <summary>
		/// Accepts only lowercase hexadecimal characters; an uppercase letter fails, and an empty
		/// string passes because the loop never runs.
		/// </summary>
		private static bool IsTitleHash(string titleHash)
		{
			char[] c = new char[]{'0','1','2','3','4','5','6','7','8','9','a','b','c','d','e','f'};
			for (int i = 0; i < titleHash.Length; i++)
			{
				if (Array.IndexOf(c, titleHash[i]) < 0) return false;
			}

			return true;
		}


		// 記事などのまとめ読み込み
		private static void ReadBlogCache(WebHeaderInfo info, WebPostInfo[] posts, out BlogData[] data, out BlogCommentData[] comm, out BlogTrackbackData[] trackbacks, out BlogKeyData[] keys, out BlogFileData[] files, out BlogMgrData about, out BlogMgrData css, out BlogMgrData desc, out BlogMgrData menu, out BlogMgrData header, out BlogMgrData base_template)
		{
			// Splits a blog's raw posts into typed lists through BlogDataDivider.Divide, ignoring
			// null results and unknown types, then removes superseded duplicates and sets the
			// orders the renderers depend on: entries by BlogDateComparer(-1), comments by
			// BlogDateComparer(1), trackbacks, settings and files in BlogPostedDateComparer(-1)
			// order. Keys are neither sorted nor deduplicated.
			ArrayList _blogs = new ArrayList();
			ArrayList _comm = new ArrayList();
			ArrayList _mgr = new ArrayList();
			ArrayList _trackbacks = new ArrayList();
			ArrayList _keys = new ArrayList();
			ArrayList _files = new ArrayList();

			int i;
			WebPostInfo post;

			#region 投稿の振り分け
			for (i = 0; i < posts.Length; i++)
			{
				post = posts[i];
				object divided = BlogDataDivider.Divide(info, post);
				// Exact type equality is used, so a subclass of one of these types would be
				// dropped rather than filed.
				if (divided != null)
				{
					if (divided.GetType().Equals(typeof(BlogData)))
					{
						_blogs.Add(divided);
					}
					else if (divided.GetType().Equals(typeof(BlogCommentData)))
					{
						_comm.Add(divided);
					}
					else if (divided.GetType().Equals(typeof(BlogMgrData)))
					{
						_mgr.Add(divided);
					}
					else if (divided.GetType().Equals(typeof(BlogTrackbackData)))
					{
						_trackbacks.Add(divided);
					}
					else if (divided.GetType().Equals(typeof(BlogKeyData)))
					{
						_keys.Add(divided);
					}
					else if (divided.GetType().Equals(typeof(BlogFileData)))
					{
						_files.Add(divided);
					}
				}
			}
			#endregion

			#region 重複チェック
			// 既に存在するエントリーは、古い方を削除する
			// エントリー
			_blogs.Sort(new BlogPostedDateComparer(-1));
			// After the posted-date sort the entry at the outer index i survives, and every later
			// entry with the same calendar day and title is removed, with j-- re-examining the
			// shifted slot. Example: three posts for one day titled A at positions 0, 2 and 3
			// leave only position 0. This is how an edited entry replaces its earlier post.
			for (i = 0; i < _blogs.Count - 1; i++)
			{
				BlogData newer = (BlogData)_blogs[i];
				for (int j = i + 1; j < _blogs.Count; j++)
				{
					BlogData older = (BlogData)_blogs[j];
					if (older.Date.Date == newer.Date.Date && older.Title == newer.Title)
					{
						_blogs.RemoveAt(j);
						j--;
					}
				}
			}
			// The renderers rely on this second sort by entry date: GetArchivedMonth, the main
			// page's day scan and both navigators treat index 0 as the newest day.
			_blogs.Sort(new BlogDateComparer(-1));

			// コメント
			_comm.Sort(new BlogDateComparer(1));

			// 便利情報
			_mgr.Sort(new BlogPostedDateComparer(-1));
			// Setting posts are deduplicated on title alone, leaving at most one post per name for
			// the switch below.
			for (i = 0; i < _mgr.Count - 1; i++)
			{
				BlogMgrData newer = (BlogMgrData)_mgr[i];
				for (int j = i + 1; j < _mgr.Count; j++)
				{
					BlogMgrData older = (BlogMgrData)_mgr[j];
					if (older.Title == newer.Title)
					{
						_mgr.RemoveAt(j);
						j--;
					}
				}
			}

			// トラックバック
			_trackbacks.Sort(new BlogPostedDateComparer(-1));
			// Trackbacks count as duplicates when their day and URL match, whatever their titles.
			for (i = 0; i < _trackbacks.Count - 1; i++)
			{
				BlogTrackbackData newer = (BlogTrackbackData)_trackbacks[i];
				for (int j = i + 1; j < _trackbacks.Count; j++)
				{
					BlogTrackbackData older = (BlogTrackbackData)_trackbacks[j];
					if (older.Date.Date == newer.Date.Date && older.URL == newer.URL)
					{
						_trackbacks.RemoveAt(j);
						j--;
					}
				}
			}

			// ファイル投稿
			_files.Sort(new BlogPostedDateComparer(-1));
			// Uploads are deduplicated on the file name ignoring case, so a later pic.PNG and an
			// earlier pic.png leave one file.
			for (i = 0; i < _files.Count - 1; i++)
			{
				BlogFileData newer = (BlogFileData)_files[i];
				for (int j = i + 1; j < _files.Count; j++)
				{
					BlogFileData older = (BlogFileData)_files[j];
					if (older.FileName.ToLower() == newer.FileName.ToLower())
					{
						_files.RemoveAt(j);
						j--;
					}
				}
			}
			#endregion

			#region 便利情報
			BlogMgrData _css = null;
			BlogMgrData _desc = null, _menu = null;
			BlogMgrData _head = null;
			BlogMgrData _about = null;
			BlogMgrData _base = null;

			// After deduplication each title appears at most once; settings with other titles stay
			// out of every slot and later count as cleanup candidates in CleanupPosts.
			foreach (BlogMgrData _dat in _mgr)
			{
				switch (_dat.Title)
				{
					case "about":
						_about = _dat;
						break;
					case "css":
						_css = _dat;
						break;
					case "desc":
						_desc = _dat;
						break;
					case "menu":
						_menu = _dat;
						break;
					case "head":
						_head = _dat;
						break;
					case "base":
						_base = _dat;
						break;
				}
			}
			#endregion

			data = (BlogData[])_blogs.ToArray(typeof(BlogData));
			comm = (BlogCommentData[])_comm.ToArray(typeof(BlogCommentData));
			trackbacks = (BlogTrackbackData[])_trackbacks.ToArray(typeof(BlogTrackbackData));
			keys = (BlogKeyData[])_keys.ToArray(typeof(BlogKeyData));
			files = (BlogFileData[])_files.ToArray(typeof(BlogFileData));
			about = _about;
			css = _css;
			desc = _desc;
			menu = _menu;
			header = _head;
			base_template = _base;
		}

		// 記事などのまとめ読み込み
		private static void ReadBlogCache(WebHeaderInfo info, out BlogData[] data, out BlogCommentData[] comm, out BlogTrackbackData[] trackbacks, out BlogKeyData[] keys, out BlogFileData[] files, out BlogMgrData about, out BlogMgrData css, out BlogMgrData desc, out BlogMgrData menu, out BlogMgrData header, out BlogMgrData base_template)
		{
			// Loads every cached post of the blog and hands them to the sorting overload above.
			WebPostInfo[] posts = WebCacheReader.ReadAllPost(info.GUID);
			ReadBlogCache(info, posts, out data, out comm, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out header, out base_template);
		}
		
		/// <summary>
		/// Prepares all templates with the common header fields and local-address replacement,
		/// stores the request's data and fills the description and menu markers in _temp_base at
		/// once. Calendar, archive and recent lists are added later by GenerateBaseTemplate.
		/// </summary>
		private BlogEngine(WebHeaderInfo info, BlogData[] blogs, BlogCommentData[] comms, BlogTrackbackData[] trackbacks, 
			BlogKeyData[] keys, BlogFileData[] files, BlogMgrData about, BlogMgrData css, BlogMgrData desc, 
			BlogMgrData menu, BlogMgrData head, BlogMgrData base_template, StringDictionary param)
		{
			// テンプレートファイル読み込み
			bool isCustomBase = base_template != null && base_template.Body != "";
			// A custom base template counts only when its body is non-empty; it is filtered with
			// HtmlTool.CancelDangerTag, while the bundled file is used as it is.
			if (isCustomBase) 
			{
				_temp_base = HtmlTool.CancelDangerTag(base_template.Body);
			}
			else
			{
				_temp_base = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\base.html");
			}
			_temp_base = ReplaceBaseTemplate(_temp_base, info);

			_temp_post = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\post.html"), info);
			_temp_post_head = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\posts.html"), info);
			_temp_comm = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\comment.html"), info);
			_temp_comm_head = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\comments.html"), info);
			_temp_trackback = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\trackback.html"), info);
			_temp_trackback_head = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\trackbacks.html"), info);
			_temp_form = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\form.html"), info);
			_temp_new_post = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\new_post.html"), info);
			_temp_navi = ReplaceBaseTemplate(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\navigator.html"), info);

			_header = info;
			_blogData = blogs;
			_blogComments = comms;
			_blogTrackbacks = trackbacks;
			_blogKeys = keys;
			_blogFiles = files;
			_params = param;

			// 便利情報
			_blogDesc = desc;
			_blogCSS = css;
			_blogAbout = about;
			_blogMenu = menu;
			_blogHeader = head;

			// _local is the address prefix for links the code builds itself (calendar, archive,
			// RSS) instead of writing the &local; marker.
			_local = HttpHtmlGenerator.CreateLocalAddress();

			// Description and menu are rendered as entry bodies, so the @html and @wiki prefixes
			// work in them as well.
			if (desc == null)
				_temp_base = _temp_base.Replace("%description%", "");
			else
				_temp_base = _temp_base.Replace("%description%", GenerateBlogBody(ConvertToBlogData(_blogDesc)));

			if (menu == null)
				_temp_base = _temp_base.Replace("&menu;", "");
			else
				_temp_base = _temp_base.Replace("&menu;", GenerateBlogBody(ConvertToBlogData(menu)));
		}

		/// <summary>
		/// Completes the shared _temp_base for one request: the calendar for the given date,
		/// version, script, archive, recent entries and recent comments are filled in, then
		/// &amp;local; is expanded. It rewrites the field in place, so one call per instance is
		/// intended; a second call finds the markers already replaced and its date has no effect.
		/// </summary>
		public void GenerateBaseTemplate(DateTime date)
		{
			// カレンダーの生成
			_temp_base = _temp_base.Replace("&calendar;", GenerateCalendar(_params, date));

			// バージョン
			_temp_base = _temp_base.Replace("&ver;", "1.01");

			// スクリプトが使用可能かどうか
			_temp_base = _temp_base.Replace("&script;", HttpHtmlGenerator.ReplaceLocalAddress(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\script.txt")));

			// ブログアーカイブを生成
			_temp_base = GenerateArchiveLinks(_temp_base);

			// 直近の記事(10件)を生成
			_temp_base = GenerateRecentLinks(_temp_base);

			// すべての記事を生成
			_temp_base = GenerateAllLinks(_temp_base);

			// 直近のコメント(10件)を生成
			_temp_base = GenerateRecentCommentedLinks(_temp_base);

			_temp_base = HttpHtmlGenerator.ReplaceLocalAddress(_temp_base);
		}

		/// <summary>
		/// Shared preparation of every template: common header fields first, then local-address
		/// replacement with the flag set to true.
		/// </summary>
		private static string ReplaceBaseTemplate(string temp, WebHeaderInfo info)
		{
			temp = TemplateFieldReplacer.ReplaceCommonHeaderFields(temp, info);
			return HttpHtmlGenerator.ReplaceLocalAddress(temp, true);
		}


		/* --------------------------------------------------------------------
		 * ページ生成
		 * ------------------------------------------------------------------ */

		private string GenerateMainPage()
		{
			// Main page: the optional head setting in a header_entry div, followed by the entries
			// of the newest days, at most four distinct days.
			StringBuilder _main = new StringBuilder(_temp_base);
			StringBuilder _blog = new StringBuilder();

			if (_blogHeader != null)
			{
				_blog.Append("<div class=\"header_entry\">");
				_blog.Append(GenerateBlogBody(ConvertToBlogData(_blogHeader)));
				_blog.Append("</div>");
			}

			if (_blogData.Length > 0)
			{
				int j = 0;
				// generateDate collects distinct days in _blogData order; j is the last filled
				// slot and the scan stops once the fourth slot is filled. Example: entries on days
				// 9, 9, 7, 4, 3, 1 give 9, 7, 4 and 3.
				DateTime[] generateDate = new DateTime[4];
				generateDate[0] = _blogData[0].Date;

				for (int i = 1; i < _blogData.Length; i++)
				{
					// Year, month and day are compared so that several entries on one day share a
					// slot regardless of time.
					if (_blogData[i].Date.Year != generateDate[j].Year || _blogData[i].Date.Month != generateDate[j].Month || _blogData[i].Date.Day != generateDate[j].Day)
					{
						j++;
						generateDate[j] = _blogData[i].Date.Date;
						if (j == generateDate.Length - 1) break;
					}
				}

				for (int i = 0; i <= j; i++)
				{
					try
					{
						// GenerateDailyBlog throws for a day without entries; the failure is
						// skipped so one day cannot blank the page.
						_blog.Append(GenerateDailyBlog(generateDate[i]));
					}
					catch
					{
					}
				}
			}

			return _main.Replace("&contents;", _blog.ToString()).ToString();
		}

		private string GenerateDailyBlog(DateTime date)
		{
			// Renders the day header and then each entry of that day in _blogData order; the
			// exception on an empty day is the signal callers use to skip the day or show a
			// message.
			BlogData[] data = ExtractBlog(date);

			if (data.Length == 0) throw new Exception();

			StringBuilder _daily = new StringBuilder();
			_daily.Append(ReplaceBlogDate(_temp_post_head, date));
					
			foreach (BlogData d in data)
			{
				_daily.Append(GenerateBlog(d));
			}

			return _daily.ToString();
		}

		private string GenerateDailyPage(DateTime date)
		{
			StringBuilder _main = new StringBuilder(_temp_base);

			try
			{
				// Navigator and entries are both built before the replacement, so a day without
				// entries reaches the catch and shows the not-found message instead of a bare
				// navigator.
				return _main.Replace("&contents;", GenerateDailyPageNavigator(date) + GenerateDailyBlog(date)).ToString();
			}
			catch
			{
				return _main.Replace("&contents;", "指定された日付の記事は見つかりませんでした").ToString();
			}
		}

		
		// 日付ナビゲーター
		private string GenerateDailyPageNavigator(DateTime date)
		{
			// Links to the nearest older and newer days that have entries. With _blogData newest
			// first, i is the first entry on the requested day; scanning forward finds the first
			// older day and scanning backward the first newer one. Example: days 9, 9, 7, 4 and a
			// request for 7 give i = 2, older 4 and newer 9. A day without entries gets neither
			// link.
			string _navi = _temp_navi;
			string _FORMAT_NAVI_1 = "<a href=\"&local;%_guid%/%blog_date2%/index.html\">&laquo; %blog_date1%</a> | ";
			string _FORMAT_NAVI_2 = " | <a href=\"&local;%_guid%/%blog_date2%/index.html\">%blog_date1% &raquo;</a>";

			int i = -1;

			for (int j = 0; j < _blogData.Length; j++)
			{
				if (_blogData[j].Date.Date == date) 
				{
					i = j;
					break;
				}
			}

			DateTime older = date.Date, newer = date.Date;
			if (i >= 0)
			{
				for (int j = i; j < _blogData.Length; j++)
				{
					if (older != _blogData[j].Date.Date)
					{
						older = _blogData[j].Date;
						break;
					}
				}
				for (int j = i; j >= 0; j--)
				{
					if (newer != _blogData[j].Date.Date)
					{
						newer = _blogData[j].Date;
						break;
					}
				}
			}

			// prev goes to the older day and next to the newer one; ReplaceBaseTemplate runs the
			// header-field and local-address replacement over the link text.
			if (older != date.Date)
			{
				_navi = _navi.Replace("&prev;", ReplaceBaseTemplate(ReplaceBlogDate(_FORMAT_NAVI_1, older), _header));
			}
			else
			{
				_navi = _navi.Replace("&prev;", "");
			}

			if (newer != date.Date)
			{
				_navi = _navi.Replace("&next;", ReplaceBaseTemplate(ReplaceBlogDate(_FORMAT_NAVI_2, newer), _header));
			}
			else
			{
				_navi = _navi.Replace("&next;", "");
			}

			return _navi;
		}

		private string GenerateEntryPage(DateTime date, string titleHash)
		{
			// Entry page: navigator, day header, the entry, then its comments, trackbacks and
			// comment form. Comments and trackbacks are found by the entry's day and title, the
			// same pair the form posts back.
			StringBuilder _main = new StringBuilder(_temp_base);

			BlogData data = ExtractBlog(date, titleHash);
			if (data == null) return _main.Replace("&contents;", "指定された記事は見つかりませんでした").ToString();

			// ブログ記下読み込み
			StringBuilder _single = new StringBuilder(GenerateEntryPageNavigator(data));
			_single.Append(ReplaceBlogDate(_temp_post_head, date));

			// ブログ本文生成
			_single.Append(GenerateBlog(data));
			// コメント生成
			_single.Append(GenerateComments(date.Date, data.Title));
			// トラックバック生成
			_single.Append(GenerateTrackbacks(date.Date, data.Title));
			// 投稿フォーム生成
			_single.Append(GenerateCommentForm(date.Date, data.Title));

			// メイン画面に埋め込み
			return _main.Replace("&contents;", _single.ToString()).ToString();
		}

		// 記事ナビゲーター
		private string GenerateEntryPageNavigator(BlogData data)
		{
			string _navi = _temp_navi;
			string _FORMAT_NAVI_1 = "<a href=\"&local;%_guid%/%blog_entry_date2%/%blog_entry_title_hash%\">&laquo; <%blog_entry_title%</a> | ";
			string _FORMAT_NAVI_2 = " | <a href=\"&local;%_guid%/%blog_entry_date2%/%blog_entry_title_hash%\"><%blog_entry_title% &raquo;</a>";

			// Array.IndexOf finds the entry by reference, which works because ExtractBlog returns
			// the very object held in _blogData. Under the newest-first order pos + 1 is the older
			// entry for prev and pos - 1 the newer one for next.
			int pos = Array.IndexOf(_blogData, data);
			if (pos >= 0 && pos < _blogData.Length - 1)
			{
				_navi = _navi.Replace("&prev;", ReplaceBaseTemplate(ReplaceBlogData(_FORMAT_NAVI_1, _blogData[pos + 1]), _header));
			}
			else
			{
				_navi = _navi.Replace("&prev;", "");
			}

			if (pos > 0)
			{
				_navi = _navi.Replace("&next;", ReplaceBaseTemplate(ReplaceBlogData(_FORMAT_NAVI_2, _blogData[pos - 1]), _header));
			}
			else 
			{
				_navi = _navi.Replace("&next;", "");
			}

			return _navi;
		}

		/// <summary>
		/// Grants posting rights to blog owners who either hold a local key file for this blog or
		/// know a password registered as a BlogKeyData.
		/// </summary>
		private static bool HasNewPostAuthority(StringDictionary param, WebHeaderInfo info, BlogKeyData[] keys)
		{
			// Without an _authorization header the password stays empty and SearchManageKey still
			// tries it against every stored key.
			string up = "";
			if (param.ContainsKey("_authorization"))
			{
				string _up = param["_authorization"].Trim();
				// スペースが入っていたりはしないはずなので、Trim()しかかけない
				_up = _up.Substring(_up.ToLower().IndexOf("basic") + 5);
				up = Encoding.Default.GetString(Convert.FromBase64String(_up));
			}

			// A local key file grants access without any password; otherwise a stored key must
			// decrypt with the given user:pass and carry the blog's modulus.
			return ExistsManageKey(Encoding.ASCII.GetString(info.Trip)) || SearchManageKey(info, up, keys) != "";
		}

		// 月間リストページ生成
		private string GenerateMonthlyPage(DateTime date)
		{
			// Month page: GetArchivedMonth lists months with entries newest first, so now + 1 is
			// the older month for prev and now - 1 the newer one for next; a requested month
			// without entries gets neither link.
			string _navi = _temp_navi;
			string _FORMAT_NAVI_1 = "<a href=\"&local;%_guid%/%blog_date4%/index.html\">&laquo; %blog_date3%</a> | ";
			string _FORMAT_NAVI_2 = " | <a href=\"&local;%_guid%/%blog_date4%/index.html\">%blog_date3% &raquo;</a>";

			DateTime[] data = GetArchivedMonth();
			int now = -1;

			for(int i = 0; i < data.Length; i++)
			{
				if (data[i].Year == date.Year && data[i].Month == date.Month)
				{
					now = i;
					break;
				}
			}

			// 次へ
			if (now >= 0 && now < data.Length - 1)
			{
				_navi = _navi.Replace("&prev;", ReplaceBaseTemplate(ReplaceBlogDate(_FORMAT_NAVI_1, data[now + 1]), _header));
			}
			else
			{
				_navi = _navi.Replace("&prev;", "");
			}

			// 前へ
			if (now > 0)
			{
				_navi = _navi.Replace("&next;", ReplaceBaseTemplate(ReplaceBlogDate(_FORMAT_NAVI_2, data[now - 1]), _header));
			}
			else 
			{
				_navi = _navi.Replace("&next;", "");
			}

			StringBuilder _main = new StringBuilder(_temp_base);
			StringBuilder _page = new StringBuilder();
			// コンテンツ
			_page.Append(_navi);

			int shownDays = 0;
			// Days are walked from the month's last day down to the first so the page reads newest
			// first; empty days throw inside GenerateDailyBlog and are skipped. Example: a 30-day
			// month with entries on days 28 and 3 shows 28 then 3, and shownDays ends at 2.
			for (int i = DateTime.DaysInMonth(date.Year, date.Month); i > 0; i--)
			{
				try
				{
					_page.Append(GenerateDailyBlog(new DateTime(date.Year, date.Month, i)));
					shownDays++;
				}
				catch
				{
				}
			}
			if (shownDays == 0) _page.Append("<p>この月に記事はありません</p>");

			return _main.Replace("&contents;", _page.ToString()).ToString();
		}

		// 日付置換
		private string ReplaceMonthlyDate(string temp, DateTime date)
		{
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_month1%", date.ToString("MMMM yyyy", DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_month2%", date.ToString(@"yyyy\/MM"));
			return temp;
		}

		// プレビュー生成
		private string GeneratePreviewPage(StringDictionary param)
		{
			// テンプレート取得
			StringBuilder _temp = new StringBuilder(_temp_base);
			// The preview renders the submitted text exactly as a stored entry would be rendered
			// through GenerateBlogBody, while the title is HTML-encoded.
			StringBuilder _page = new StringBuilder();

			// 本文
			BlogData data;
			// A date that cannot be parsed aborts before anything is appended, leaving only the
			// error notice above the form.
			try
			{
				data = new BlogData();
				data.Body = param["text"];
				data.Date = DateTime.Parse(param["date"]);
				data.Id = Guid.Empty;
				data.Posted = DateTime.Now;
				data.Title = param["title"];

				_page.Append("<h2>Preview</h2>");
				_page.Append("<h3>");
				_page.Append(HttpUtility.HtmlEncode(data.Title));
				_page.Append("</h3><p>");
				_page.Append(GenerateBlogBody(data));
				_page.Append("</p>");

				_page.Append("<h3>Edit</h3>");
			}
			catch
			{
				_page.Append("<div class=\"preview_error\">プレビューを生成できませんでした</div>");
			}
			
			// The edit form is refilled with every submitted field, trackback included, each
			// HTML-encoded, so the author can correct it and submit again.
			string temp = _temp_new_post;
			temp = temp.Replace("&data;", HttpUtility.HtmlEncode(param["text"]));
			temp = temp.Replace("&title;", HttpUtility.HtmlEncode(param["title"]));
			temp = temp.Replace("&date;", HttpUtility.HtmlEncode(param["date"]));
			temp = temp.Replace("&trackback;", HttpUtility.HtmlEncode(param["trackback"]));
			_page.Append(temp);

			return _temp.Replace("&contents;", _page.ToString()).ToString();
		}

		// 新規投稿ページを生成
		private string GenerateNewPostPage(StringDictionary param)
		{
			// Editor page: access through a local key file for this blog, otherwise through a
			// Basic password checked by SearchManageKey.
			StringBuilder _main = new StringBuilder(_temp_base);
			StringBuilder _post = new StringBuilder();

			// 認証
			bool authority = ExistsManageKey(Encoding.ASCII.GetString(_header.Trip));
			if (!authority)
			{
				// _authorization ヘッダからパスワードを抽出して解読

				if (param.ContainsKey("_authorization"))
				{
					string _up = param["_authorization"].Trim();
					// スペースが入っていたりはしないはずなので、Trim()しかかけない
					_up = _up.Substring(_up.ToLower().IndexOf("basic") + 5);
					string up = Encoding.Default.GetString(Convert.FromBase64String(_up));

					// 詳細認証
					if (SearchManageKey(_header, up, _blogKeys) != "") authority = true;
				}
				else
				{
					// Answering 401 makes the browser ask for the Basic credentials that the next
					// request brings in _authorization.
					throw HttpException.UnauthorizedException;
				}
			}

			if (authority)
			{
				string temp = _temp_new_post;
				temp = temp.Replace("&trackback;", "");

				// 認証まで合格した
				bool edited = false;
				// When date and title match an existing entry the form is prefilled for editing;
				// saving posts a new entry with the same day and title, which replaces the old one
				// in ReadBlogCache. A date that cannot be parsed falls back to an empty form.
				if (param["date"] != null && param["date"] != "")
				{
					try
					{
						DateTime date = DateTime.Parse(param["date"]);
						BlogData[] blog = ExtractBlog(date);
						foreach (BlogData blogData in blog)
						{
							if (blogData.Title == param["title"])
							{
								temp = temp.Replace("&data;", HttpUtility.HtmlEncode(blogData.Body));
								temp = temp.Replace("&title;", HttpUtility.HtmlEncode(blogData.Title));
								// The date is written back in yyyy/MM/dd form so it parses again
								// when the form is submitted.
								temp = temp.Replace("&date;", HttpUtility.HtmlEncode(blogData.Date.ToString(DateFormat2)));
								edited = true;
								break;
							}
						}
					}
					catch
					{
					}
				}
				// 新規作成(編集できるblogdata出来なかった場合)
				if (!edited)
				{
					temp = temp.Replace("&data;", "");
					temp = temp.Replace("&title;", "");
					temp = temp.Replace("&date;", "");
				}
				_post.Append(temp);

				return _main.Replace("&contents;", _post.ToString()).ToString();
			}
			else
			{
				throw HttpException.UnauthorizedException;
			}
		}

		// このブログについてページを生成
		private string GenerateAboutPage()
		{
			// テンプレート取得
			StringBuilder _temp = new StringBuilder(_temp_base);
			StringBuilder _page = new StringBuilder();

			// 本文
			if (_blogAbout != null) _page.Append(GenerateBlogBody(ConvertToBlogData(_blogAbout)));

			return _temp.Replace("&contents;", _page.ToString()).ToString();
		}

		/// <summary>
		/// Lets setting posts be rendered like entries; the posting time serves as both Date and
		/// Posted.
		/// </summary>
		private BlogData ConvertToBlogData(BlogMgrData d)
		{
			BlogData data = new BlogData();
			data.Body = d.Body;
			data.Date = d.Posted;
			data.Id = d.Id;
			data.Name = d.Name;
			data.Posted = d.Posted;
			data.Sign = d.Sign;
			data.Title = d.Title;
			data.Trip = d.Trip;
			return data;
		}

		// トラックバックを一覧的に生成する
		private string GenerateAllTrackbacks()
		{
			// テンプレート取得
			StringBuilder _temp = new StringBuilder(_temp_base);
			StringBuilder _page = new StringBuilder();

			// 本文
			_page.Append("<h2 class=\"alltrackbacks\">すべてのトラックバック</h2>");

			// Trackbacks are grouped into one paragraph per day as long as equal days are adjacent
			// in _blogTrackbacks; MaxValue marks that no paragraph is open yet, so closing tags
			// are written only after a first group exists.
			DateTime date = DateTime.MaxValue;
			foreach (BlogTrackbackData trackback in _blogTrackbacks)
			{
				if (date.Date != trackback.Date.Date)
				{
					if (date != DateTime.MaxValue) _page.Append("</p>");
					date = trackback.Date;
					_page.Append("<p class=\"day_trackback\">");
					_page.Append(date.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
				}
				_page.Append(GenerateTrackback(trackback));
			}
			if (date != DateTime.MaxValue) _page.Append("</p>");

			return _temp.Replace("&contents;", _page.ToString()).ToString();
		}

		// 鍵認証系
		private static bool ExistsManageKey(string publicKey)
		{
			string dummy;
			return ExistsManageKey(publicKey, out dummy);
		}

		/// <summary>
		/// Scans the .dat files under Settings\ManagedThreads and returns true for the first whose
		/// whole content has a Modulus equal to the one in publicKey, leaving that file's full text
		/// in privateKey. A missing directory or any other outer failure returns false.
		/// </summary>
		private static bool ExistsManageKey(string publicKey, out string privateKey)
		{
			privateKey = "";
			try
			{
				publicKey = TextUtility.GetMiddleRangeString(publicKey, "<Modulus>", "</Modulus>");
				
				string[] files = Directory.GetFiles(Path.Combine(Environment.CurrentDirectory, @"Settings\ManagedThreads\"), "*.dat");

				foreach (string s in files)
				{
					try
					{
						using (StreamReader sr = new StreamReader(s))
						{
							privateKey = sr.ReadToEnd();
							string modulus = TextUtility.GetMiddleRangeString(privateKey, "<Modulus>", "</Modulus>");
							if (modulus == publicKey) return true;
						}					
					}
					catch
					{
					}
				}

				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// RSS 1.0 feed: the template's main, rdf:Seq and item sections are cut out between
		/// repeated marker comments, the sequence and item pieces are repeated for the first 16
		/// entries in _blogData order, and the channel's update time is the latest Posted time of
		/// all entries.
		/// </summary>
		private string GenerateRssRdf()
		{
			DateTime last_update = DateTime.MinValue;
			foreach (BlogData data in _blogData) if (data.Posted > last_update) last_update = data.Posted;

			// Here the local address is replaced before the common header fields, the reverse of
			// ReplaceBaseTemplate's order.
			string _temp = HttpHtmlGenerator.ReplaceLocalAddress(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\index.rdf"), true);
			_temp = TemplateFieldReplacer.ReplaceCommonHeaderFields(_temp, _header);
			if (_blogDesc != null) 
				_temp = TemplateFieldReplacer.ReplaceField(_temp, "%_desc%", GetClearText(_header, ConvertToBlogData(_blogDesc)));
			else
				_temp = TemplateFieldReplacer.ReplaceField(_temp, "%_desc%", "");
			// The pattern gives an ISO-style timestamp with the local UTC offset; MinValue is
			// printed when the blog has no entries.
			_temp = _temp.Replace("%_last_update%", last_update.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"));

			// Leading CR and LF are trimmed from each section so the marker lines leave no blank
			// lines in the output.
			string _loop = TextUtility.GetMiddleRangeString(_temp, "<!--main-->", "<!--main-->");
			_loop = _loop.TrimStart('\r', '\n');
			string _rdf = TextUtility.GetMiddleRangeString(_temp, "<!--rdf:Seq:loop-->", "<!--rdf:Seq:loop-->");
			_rdf = _rdf.TrimStart('\r', '\n');
			string _item = TextUtility.GetMiddleRangeString(_temp, "<!--item:loop-->", "<!--item:loop-->");
			_item = _item.TrimStart('\r', '\n');

			StringBuilder sb_rdf = new StringBuilder();
			StringBuilder sb_item = new StringBuilder();

			// The feed holds at most 16 entries; a smaller blog gives a shorter feed.
			int max = _blogData.Length >= 16 ? 16 : _blogData.Length;
			for (int i = 0; i < max; i++)
			{
				sb_rdf.Append(ReplaceBlogData(_rdf, _blogData[i]));
			}
			for (int i = 0; i < max; i++)
			{
				// Each item also gets its posting time as %_update% and its plain-text summary
				// from GetClearText as &desc;.
				sb_item.Append(ReplaceBlogData(_item, _blogData[i]).Replace("%_update%", _blogData[i].Posted.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'sszzz")).Replace("&desc;", GetClearText(_header, _blogData[i])));
			}

			return _loop.Replace("&rdf:Seq:loop;", sb_rdf.ToString()).Replace("&items;", sb_item.ToString());
		}

		/// <summary>
		/// Builds a single RSS item describing the whole blog, with its local link, its
		/// HTML-encoded title and its HTML-encoded Category as creator.
		/// </summary>
		public string GenerateBlogRssRdf()
		{
			StringBuilder sb = new StringBuilder();
			StringWriter sw = new StringWriter(sb);

			string lastdesc = "";
			if (_blogData.Length > 0) lastdesc = GetClearText(_header, _blogData[0]);

			sw.WriteLine("<item rdf:about=\"" + _local + _header.GUID.ToString() + "/\">");
			sw.WriteLine("<title>" + HttpUtility.HtmlEncode(_header.Title) + "</title> ");
			sw.WriteLine("<link>" + _local + _header.GUID.ToString() + "/</link>");
			sw.WriteLine("<dc:creator>" + HttpUtility.HtmlEncode(_header.Category) + "</dc:creator>");
			sw.WriteLine("<dc:date>" + "</dc:date>");
			sw.WriteLine("</item>");

			sw.Close();
			return sb.ToString();
		}

		// HTML除去したテキストを取得
		private static string GetClearText(WebHeaderInfo info, BlogData data)
		{
			// Plain-text summary: the body is rendered as on the page, tags are stripped, and text
			// longer than 256 characters becomes its first 253 plus three dots, 256 in all.
			// Example: a 300-character text ends as 253 characters and the dots. The result is
			// HTML-encoded, which can make it longer again.
			string text = GenerateBlogBody(info, data);
			text = GetClearTextFromHTML(text);
			if (text.Length > 256)
				text = text.Substring(0, 253) + "...";
			return HttpUtility.HtmlEncode(text);
		}

		// HTMLから文字列だけにする
		private static string GetClearTextFromHTML(string html)
		{
			// Line breaks are removed first because . in the pattern does not cross newlines; the
			// lazy .+? then removes each <...> on its own, so text between tags remains.
			html = html.Replace("\r", "").Replace("\n", "");
			return Regex.Replace(html, @"\<.+?\>", "");
		}

		/* --------------------------------------------------------------------
		 * 雑用
		 * ------------------------------------------------------------------ */

		// 指定された日付の記事を抽出
		private BlogData[] ExtractBlog(DateTime date)
		{
			// Keeps _blogData order and compares calendar days only, ignoring time.
			ArrayList blog = new ArrayList();
			foreach(BlogData data in _blogData)
			{
				if (data.Date.Date == date.Date) blog.Add(data);
			}
			return (BlogData[])blog.ToArray(typeof(BlogData));
		}

		private static BlogData ExtractBlog(BlogData[] datas, DateTime date, string titleHash)
		{
			// Returns the first entry whose day and TitleHash both match, or null when none does.
			foreach(BlogData data in datas)
			{
				if (data.Date.Date == date.Date && data.TitleHash == titleHash) return data;
			}
			return null;
		}

		private BlogData ExtractBlog(DateTime date, string titleHash)
		{
			return ExtractBlog(_blogData, date, titleHash);
		}

		// 指定された日付の月の記事を抽出
		private BlogData[] ExtractBlogMonthly(DateTime date)
		{
			ArrayList blog = new ArrayList();
			foreach(BlogData data in _blogData)
			{
				if (data.Date.Year == date.Year && data.Date.Month == date.Month) blog.Add(data);
			}
			return (BlogData[])blog.ToArray(typeof(BlogData));
		}
		
		// コメント記入フォーム生成
		private string GenerateCommentForm(DateTime date, string entryTitle)
		{
			// The form carries the entry's day and title, which the comment branch of Process
			// posts back to tie the comment to this entry.
			string temp = ReplaceBlogDate(_temp_form, date);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_form_title%", entryTitle);
			temp = temp.Replace("%triplist%", BBSGenerator.GenerateTripList());
			return temp;
		}

		// 指定された記事のコメントを取得
		private string GenerateComments(DateTime date, string title)
		{
			BlogCommentData[] comm = ExtractComments(date, title);
			StringBuilder sb = new StringBuilder(_temp_comm_head);

			foreach (BlogCommentData comment in comm)
			{
				sb.Append(GenerateComment(comment));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Changes the comment object itself, turning CRLF, CR and LF into &lt;br /&gt;; a later
		/// call finds no line breaks left, so repeated rendering does not double them.
		/// </summary>
		private string GenerateComment(BlogCommentData data)
		{
			// 改行コードをbrにする
			data.Comment = data.Comment.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br />");

			// 生成
			string temp = ReplaceBlogCommentData(_temp_comm, data);
			// Any br tag that reached the output escaped, as &lt;br&gt;, &lt;br/&gt; or &lt;br
			// /&gt;, is turned back into a real <br />, ignoring case and spaces.
			temp = Regex.Replace(temp, @"&lt;\s*br\s*/?\s*&gt;", "<br />", RegexOptions.IgnoreCase);
			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);
			temp = HttpHtmlGenerator.CreateURLLink(temp);
			return temp;
		}

		// 指定された記事のトラックバックを取得
		private string GenerateTrackbacks(DateTime date, string title)
		{
			BlogTrackbackData[] backs = ExtractTrackbacks(date, title);
			// The trackback address shown is &local;<guid>/yyyy/MM/dd/<title hash>, the form that
			// the trackback branch of Process and SendTrackbackPingToLocal parse.
			StringBuilder sb = new StringBuilder(_temp_trackback_head.Replace("&trackback_url;", "&local;" + _header.GUID.ToString() + date.ToString(@"\/yyyy\/MM\/dd\/") + BlogData.GetTitleHash(title)));

			foreach (BlogTrackbackData trackback in backs)
			{
				sb.Append(GenerateTrackback(trackback));
			}

			return HttpHtmlGenerator.ReplaceLocalAddress(sb.ToString());
		}

		// トラックバックを生成
		private string GenerateTrackback(BlogTrackbackData data)
		{
			string temp = _temp_trackback;
			temp = ReplaceBlogTrackbackData(temp, data);
			return HttpHtmlGenerator.ReplaceLocalAddress(temp);
		}

		// ブログを生成
		private string GenerateBlog(BlogData data)
		{
			string temp = _temp_post;
			// The rendered body is inserted before ReplaceBlogData runs, so %blog_entry_body%
			// receives HTML rather than the raw stored text.
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_body%", GenerateBlogBody(data));

			// パラメータ置換
			temp = ReplaceBlogData(temp, data);

			// その他、生成コスト
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_comment_count%", ExtractComments(data.Date, data.Title).Length.ToString());
			// Both counts are found by linear scans over all comments and trackbacks for each
			// rendered entry.
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_trackback_count%", ExtractTrackbacks(data.Date, data.Title).Length.ToString());

			return temp;
		}

		// ブログ本文を生成
		private string GenerateBlogBody(BlogData data)
		{
			return GenerateBlogBody(_header, data);
		}

		private static string GenerateBlogBody(WebHeaderInfo info, BlogData data)
		{
			string body = data.Body;
			body = HttpHtmlGenerator.ReplaceLocalAddress(body, true);

			if (body.StartsWith("@html"))
			{
				// タグがはみ出ないように生成
				body = body.Substring(5);
				// Substring(5) removes exactly the five-character prefix before filtering.
				body = HtmlTool.CancelDangerTag(body);
				return body;
			}
			else if (body.StartsWith("@wiki"))
			{
				// Tody Markup の生成
				WebPostInfo post = new WebPostInfo(data.Name, data.Body, data.Posted, data.Id, null, null, "", null);
				body = body.Substring(5);

				// The transformer gets an empty post list, the entry as its own post and _blank as
				// link target.
				ContentsTransformer transformer = new ContentsTransformer(info, new WebPostInfo[0], post, "_blank");
				transformer.replacer.enableEmbedded = false;
				transformer.replacer.BlogMode = true;
				return transformer.Transform(body);
			}
			else
			{
				// Example: a body a<b followed by CRLF and c becomes a&lt;b<br/>c before
				// CreateURLLink turns addresses into links.
				return HttpHtmlGenerator.CreateURLLink(HttpUtility.HtmlEncode(body).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br/>"),true);
			}
		}

		// 指定された記事のコメントを取得
		private static BlogCommentData[] ExtractComments(BlogCommentData[] comms, DateTime date, string title)
		{
			ArrayList comm = new ArrayList();
			foreach(BlogCommentData data in comms)
			{
				// Comments belong to an entry by calendar day and exact EntryTitle, so an entry
				// posted under a new title no longer matches its earlier comments; order follows
				// the array ReadBlogCache sorted.
				if (data.Date.Date == date.Date && data.EntryTitle == title) comm.Add(data);
			}
			return (BlogCommentData[])comm.ToArray(typeof(BlogCommentData));
		}

		private BlogCommentData[] ExtractComments(DateTime date, string title)
		{
			return ExtractComments(_blogComments, date, title);
		}

		// 指定された記事にTrackBackしているエントリを取得
		private BlogTrackbackData[] ExtractTrackbacks(DateTime date, string title)
		{
			ArrayList trackbacks = new ArrayList();
			foreach(BlogTrackbackData data in _blogTrackbacks)
			{
				// Trackbacks are matched the same way, by calendar day and exact entry title.
				if (data.Date.Date == date.Date && data.EntryTitle == title) trackbacks.Add(data);
			}
			return (BlogTrackbackData[])trackbacks.ToArray(typeof(BlogTrackbackData));
		}

		private string GenerateRecentLinks(string template)
		{
			// Up to ten entries by posting time rather than entry date; the fragment between the
			// RECENT markers is repeated once per entry, and the whole marked block, markers
			// included, is replaced by the result.
			int max = _blogData.Length > 10 ? 10 : _blogData.Length;
			StringBuilder sb = new StringBuilder();

			// テンプレートから取得
			string _rec = TextUtility.GetMiddleRangeString(template, "<!--BEGIN RECENT-->", "<!--END RECENT-->");
			ArrayList _sort = new ArrayList();
			_sort.AddRange(_blogData);
			_sort.Sort(new BlogPostedDateComparer(-1));

			for (int i = 0; i < max; i++)
			{
				BlogData data = (BlogData)_sort[i];
				string work = ReplaceBlogData(_rec, data);
				work = HttpHtmlGenerator.ReplaceLocalAddress(work);
				sb.Append(work);
			}
			
			_sort.Clear();
			_sort = null;

			// 戻す
			return template.Replace("<!--BEGIN RECENT-->" + _rec + "<!--END RECENT-->", sb.ToString());
		}

		private string GenerateAllLinks(string template)
		{
			// 戻す
			return template;
		}

		private string GenerateRecentCommentedLinks(string template)
		{
			StringBuilder sb = new StringBuilder();

			// テンプレートから取得
			string _rec = TextUtility.GetMiddleRangeString(template, "<!--BEGIN RECENT2-->", "<!--END RECENT2-->");
			ArrayList _sort = new ArrayList();
			_sort.AddRange(_blogComments);
			_sort.Sort(new BlogPostedDateComparer(-1));

			// Up to ten comments by posting time, rendered through the fragment between the
			// RECENT2 markers, which is replaced with its markers.
			int max = _blogComments.Length > 10 ? 10 : _blogComments.Length;

			for (int i = 0; i < max; i++)
			{
				BlogCommentData data = (BlogCommentData)_sort[i];
				string work = ReplaceBlogCommentData(_rec, data);
				work = HttpHtmlGenerator.ReplaceLocalAddress(work);
				sb.Append(work);
			}
			
			_sort = null;

			// 戻す
			return template.Replace("<!--BEGIN RECENT2-->" + _rec + "<!--END RECENT2-->", sb.ToString());
		}

		// ブログアーカイブ生成
		private DateTime[] GetArchivedMonth()
		{
			// One DateTime per month, taken from the first entry met in that month; because
			// _blogData is newest first, equal months sit together and the list also comes out
			// newest first. MaxValue starts the scan so the first entry always differs.
			ArrayList months = new ArrayList();
			DateTime last = DateTime.MaxValue;
			foreach(BlogData data in _blogData)
			{
				// 月が同じならなにもしない
				if (data.Date.Year == last.Year && data.Date.Month == last.Month) continue;
				last = data.Date;
				months.Add(last);
			}

			return (DateTime[])months.ToArray(typeof(DateTime));
		}

		private string GenerateArchiveLinks(string temp)
		{
			DateTime[] months = GetArchivedMonth();

			StringBuilder sb = new StringBuilder();
			
			string ARCHIVE = TextUtility.GetMiddleRangeString(temp, "<!--BEGIN ARCHIVE-->", "<!--END ARCHIVE-->");
			string work;

			foreach(DateTime month in months)
			{
				// Each month's fragment gets its date fields, and %archive_uri% becomes _local,
				// the guid and /yyyy/MM/index.html, the five-part path Generate serves as a month
				// page.
				work = ReplaceBlogDate(ARCHIVE, month);

				// アーカイブへのリンク生成
				work = work.Replace("%archive_uri%", _local + _header.GUID.ToString() + month.ToString(@"\/yyyy\/MM\/") + "index.html");

				sb.Append(work);
			}
			return temp.Replace("<!--BEGIN ARCHIVE-->" + ARCHIVE + "<!--END ARCHIVE-->", sb.ToString());
		}

		// カレンダ生成
		private string GenerateCalendar(StringDictionary param, DateTime calDate)
		{
			// Month grid with Sunday first: c starts at the Sunday on or before the first of the
			// month, and rows of seven cells are written until c passes the last day. Example: a
			// month starting on a Wednesday (DayOfWeek 3) moves c back three days and leaves three
			// blank cells.
			StringBuilder temp = new StringBuilder();
			StringWriter sw = new StringWriter(temp);

			DateTime start = new DateTime(calDate.Year, calDate.Month, 1);
			DateTime end = new DateTime(calDate.Year, calDate.Month, 1);
			// end is the last day of the month: the first day plus one month minus one day.
			end = end.AddMonths(1).AddDays(-1);
			DateTime c;

			c = start.AddDays(-(int)start.DayOfWeek);

			// テーブル
			sw.WriteLine("<table>");

			// キャプション部分
			sw.WriteLine("<caption>" +
				"<a class=\"prevMonth\" href=\"" + _local + _header.GUID.ToString() + calDate.AddMonths(-1).ToString(@"\/yyyy\/MM\/") + "index.html\">←</a>" + 
				"<span class=\"cal_date\"" + ">" + calDate.ToString("MMMM yyyy", DateTimeFormatInfo.InvariantInfo) + "</span>" +
				"<a class=\"nextMonth\" href=\"" + _local + _header.GUID.ToString() + calDate.AddMonths(1).ToString(@"\/yyyy\/MM\/") + "index.html\">→</a>" +
				"</caption>");

			// 見出し部分
			sw.WriteLine("<tr>");
			sw.WriteLine("<th abbr=\"Sunday\"><span class=\"calendar\">Sun</span></th>");
			sw.WriteLine("<th abbr=\"Monday\"><span class=\"calendar\">Mon</span></th>");
			sw.WriteLine("<th abbr=\"Tuesday\"><span class=\"calendar\">Tue</span></th>");
			sw.WriteLine("<th abbr=\"Wednesday\"><span class=\"calendar\">Wed</span></th>");
			sw.WriteLine("<th abbr=\"Thursday\"><span class=\"calendar\">Thu</span></th>");
			sw.WriteLine("<th abbr=\"Friday\"><span class=\"calendar\">Fri</span></th>");
			sw.WriteLine("<th abbr=\"Saturday\"><span class=\"calendar\">Sat</span></th>");
			sw.WriteLine("</tr>");

			StringBuilder quote_temp = new StringBuilder();
			while (c <= end)
			{
				sw.WriteLine("<tr>");
				for (int i = 0; i < 7; i++)
				{
					// Cells before the first or after the last day stay blank, which also pads the
					// last row to seven cells.
					if (c < start || c > end)
					{
						sw.WriteLine("<td>&nbsp;</td>");
					}
					else 
					{
						// The holiday name decides the cell class: weekN for plain days and
						// holidayN for holidays, where N is the column and 0 is Sunday.
						string attr = GetHolidayOrSubstituteName(c);
						BlogData[] data = ExtractBlog(c);
						// ExtractBlog never returns null; the length test decides between a cell
						// linking to the day page, with a tooltip listing each title with its
						// comment and trackback counts, and a plain cell.
						if (data != null && data.Length > 0)
						{
							// その日に記事がある
							sw.Write("<td class=\"" + ((attr == "") ? "week" + i.ToString() : "holiday" + i.ToString()) + "\"><a href=\"");
							sw.Write(_local);
							sw.Write(_header.GUID.ToString());
							sw.Write(c.ToString(@"\/yyyy\/MM\/dd\/"));
							sw.Write("index.html\" onmouseout=\"javascript:calendar_onMouseOut(this)\" onmouseover=\"javascript:calendar_onMouseOver(this)\" title=\"");

							// Quotation に使用
							quote_temp.Append(c.ToString(DateFormat2));
							quote_temp.Append("&#13;&#10;");
							
							sw.Write(c.ToString(@"yyyy\/MM\/dd (dddd)"));
							if (attr != "")
							{
								sw.Write(" - " + attr);
							}
							// The encoded CR LF pair puts a line break inside the tooltip text.
							sw.Write("&#13;&#10;");

							foreach (BlogData entry in data)
							{
								string _str = HttpUtility.HtmlEncode(entry.Title + " [comments:" + ExtractComments(entry.Date, entry.Title).Length.ToString() + " trackbacks:" + ExtractTrackbacks(entry.Date, entry.Title).Length.ToString() + "]") + "&#13;&#10;";
								_str = _str.Replace("\"", "'");
								sw.Write(_str);
								quote_temp.Append(TextUtility.ToQuotationText(_str, "&#9;"));
							}
							
							sw.Write("\">");
							
							// 日にち
							sw.Write(c.Day);
							sw.WriteLine("</a></td>");
						}
						else
						{
							// ない
							sw.Write("<td class=\"" + ((attr == "") ? "week" + i.ToString() : "holiday" + i.ToString()) + "\" title=\"" + attr + "\">");
							
							// 日にち
							sw.Write(c.Day);
							sw.WriteLine("</td>");
						}
					}
					// カウンタ
					c = c.AddDays(1);
				}
				sw.WriteLine("</tr>");
			}

			sw.WriteLine("</table>");
			sw.Close();

			return TextUtility.ToQuotationText(temp.ToString(), "\t\t\t\t");
		}


	   
		/// <summary>
		/// Returns the holiday name; for a Monday on or after the cutoff built below that is not a
		/// holiday itself, the name of a holiday on the preceding Sunday with a substitute suffix;
		/// otherwise an empty string.
		/// </summary>
		private static string GetHolidayOrSubstituteName(DateTime date)
		{
			string name = GetHolidayName(date);
			if (name == "")
			{
				if (date.DayOfWeek == DayOfWeek.Monday)
				{
					if (date >= new DateTime(1973, 4, 12)) 
					{
						// 振替休日
						name = GetHolidayName(date.AddDays(-1));
						if (name != "") return name + "の振替休日";
					}
				}
				return "";
			}
			else
			{
				return name;
			}
		}

		/// <summary>
		/// Holiday rules by month; days before the date built at the top give an empty string.
		/// Rules are fixed days, fixed days limited to certain years, or the Nth Monday, tested as
		/// (Day - 1) / 7 == N - 1. Example: days 8 to 14 give 1, a second Monday, and days 15 to 21
		/// give 2, a third Monday.
		/// </summary>
		private static string GetHolidayName(DateTime date)
		{
			DateTime holidayLawEnforced = new DateTime(1948, 7, 20); // 祝日法施行

			if (date.Date < holidayLawEnforced) return "";

			// 月ですばやく検索
			switch (date.Month)
			{
				case 1:
					// 元日
					if (date.Day == 1) return "元日";
					if ((date.Year >= 2000 && (date.Day - 1) / 7 == 1 && date.DayOfWeek == DayOfWeek.Monday) || (date.Year < 2000 && date.Day == 15)) return "成人の日";
					break;
				case 2:
					// 建国記念の日
					if (date.Year >= 1967 && date.Day == 11) return "建国記念の日";
					if (date.Year == 1989 && date.Day == 24) return "昭和天皇の大喪の礼";
					break;
				case 3:
					// 春分の日
					if (IsVernalEquinoxDay(date)) return "春分の日";
					break;
				case 4:
					// みどりの日
					if (date.Day == 29)
					{
						if (date.Year >= 1989)
							return "みどりの日";
						else
							return "天皇誕生日";
					}
					if (date.Year == 1959 && date.Day == 10) return "皇太子明仁親王の結婚の儀";
					break;
				case 5:
					// こどもの日
					if (date.Day == 3) return "憲法記念日";
					if (date.Day == 4)
					{
						// DayOfWeek runs from Sunday 0 to Saturday 6, so greater than Monday means
						// Tuesday to Saturday.
						if (date.DayOfWeek > DayOfWeek.Monday && date.Year >= 1986) return "国民の休日";
					}
					else if (date.Day == 5)
					{
						return "子供の日";
					}
					break;
				case 6:
					if (date.Year == 1993 && date.Day == 9) return "皇太子徳仁親王の結婚の儀";
					break;
				case 7:
					// 海の日
					if (date.Year >= 2003)
					{
						if ((date.Day - 1) / 7 == 2 && date.DayOfWeek == DayOfWeek.Monday) return "海の日";
					}
					else if (date.Year >= 1996 && date.Day == 20)
					{
						return "海の日";
					}
					break;
				case 9:
					// 秋分の日
					if (IsAutumnalEquinoxDay(date)) return "秋分の日";
					if (date.Year >= 2003)
					{
						if ((date.Day - 1) / 7 == 2 && date.DayOfWeek == DayOfWeek.Monday) return "敬老の日";
						if (date.DayOfWeek == DayOfWeek.Tuesday)
						{
							// A Tuesday whose next day is the autumnal equinox day also counts as
							// a holiday.
							if (IsAutumnalEquinoxDay(date.AddDays(1))) return "国民の休日";
						}
					}
					else if (date.Year >= 1966 && date.Day == 15)
					{
						return "敬老の日";
					}
					break;
				case 10:
					// 体育の日
					if (date.Year >= 2000)
					{
						if ((date.Day - 1) / 7 == 1 && date.DayOfWeek == DayOfWeek.Monday) return "体育の日";
					}
					else if (date.Year >= 1966 && date.Day == 10)
					{
						return "体育の日";
					}
					break;
				case 11:
					// 文化の日
					if (date.Day == 3) return "文化の日";
					if (date.Day == 23) return "勤労感謝の日";
					if (date.Year == 1990 && date.Day == 12) return "即位礼正殿の儀";
					break;
				case 12:
					// 天皇誕生日
					if (date.Day == 23 && date.Year >= 1989) return "天皇誕生日";
					break;
			}

			// それ以外
			return "";
		}

		/// <summary>
		/// The equinox day is the integer part of a linear formula chosen by year range, with (Year
		/// - 1980) / 4 as integer division. Example for year 2024: 20.8431 + 0.242194 * 44 - 11 =
		/// 20.4996, truncated to 20, so only the 20th of March matches. Other months and years
		/// outside the ranges give false.
		/// </summary>
		private static bool IsVernalEquinoxDay(DateTime date)
		{
			if (date.Month == 3)
			{
				if (date.Year <= 1947)
				{
					return false;
				}
				else if (date.Year <= 1979)
				{
					// Before 1980 the offsets are negative and integer division truncates toward
					// zero. Example for year 1979: 20.8357 - 0.242194 - (-4 / 4 = -1) = 21.5935,
					// giving 21.
					return (date.Day == (int)(20.8357 + 0.242194 * (date.Year - 1980) - (date.Year - 1983) / 4));
				}
				else if (date.Year <= 2099)
				{
					return (date.Day == (int)(20.8431 + 0.242194 * (date.Year - 1980) - (date.Year - 1980) / 4));
				}
				else if (date.Year <= 2150)
				{
					return (date.Day == (int)(21.851 + 0.242194 * (date.Year - 1980) - (date.Year - 1980) / 4));
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// Same scheme for September. Example for year 2024: 23.2488 + 10.6565 - 11 = 22.9053,
		/// truncated to 22, so only the 22nd matches.
		/// </summary>
		private static bool IsAutumnalEquinoxDay(DateTime date)
		{
			if (date.Month == 9)
			{
				if (date.Year <= 1947)
				{
					return false;
				}
				else if (date.Year <= 1979)
				{
					return (date.Day == (int)(23.2588 + 0.242194 * (date.Year - 1980) - (date.Year - 1983) / 4));
				}
				else if (date.Year <= 2099)
				{
					return (date.Day == (int)(23.2488 + 0.242194 * (date.Year - 1980) - (date.Year - 1980) / 4));
				}
				else if (date.Year <= 2150)
				{
					return (date.Day == (int)(24.2488 + 0.242194 * (date.Year - 1980) - (date.Year - 1980) / 4));
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}

		private static bool Exists(DateTime date, BlogData[] data)
		{
			foreach (BlogData entry in data)
			{
				if (date.Date == entry.Date.Date) return true;	
			}
			return false;
		}

		/// <summary>
		/// Tries the user:pass text against every stored key; BlogKeyData.Decode failures are
		/// swallowed, so a wrong password simply finds nothing. The first decrypted text whose
		/// Modulus equals the blog's public-key modulus is returned whole, and an empty string
		/// means no key matched.
		/// </summary>
		private static string SearchManageKey(WebHeaderInfo info, string userpass, BlogKeyData[] keys)
		{
			string publicKey = TextUtility.GetMiddleRangeString(Encoding.ASCII.GetString(info.Trip), "<Modulus>", "</Modulus>");
			foreach (BlogKeyData key in keys)
			{
				try
				{
					string ret = Encoding.ASCII.GetString(key.Decode(userpass));
					string retModulus = TextUtility.GetMiddleRangeString(ret, "<Modulus>", "</Modulus>");
					if (retModulus == publicKey) return ret;
				}
				catch
				{
				}
			}
			return "";
		}

		/// <summary>
		/// Admin pages require HttpServer.HasAuthority. The stylesheet is answered before the id is
		/// checked, so it needs no blog; every other page needs a cached blog id and picks its
		/// content by page number, 0 to 8, inside the manage base template.
		/// </summary>
		public static byte[] GenerateManagePage(StringDictionary param, ref string mime)
		{
			if (!HttpServer.HasAuthority(param))
				throw HttpException.UnauthorizedException;

			if (param["page"] == "style")
			{
				mime = HttpServer.GetMimeType("styles.css");
				return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\styles.css"));
			}

			WebHeaderInfo info;

			try
			{
				Guid id = new Guid(param["id"]);
				info = WebCacheReader.ReadHeader(id);
				if (info == null) throw new Exception();
			}
			catch
			{
				return ErrorHtml.Generate("パラメータ(ID)が無効です。", null);
			}

			BlogData[] blogs;
			BlogCommentData[] comms;
			BlogTrackbackData[] trackbacks;
			BlogKeyData[] keys;
			BlogFileData[] files;
			BlogMgrData about;
			BlogMgrData css;
			BlogMgrData desc;
			BlogMgrData menu;
			BlogMgrData head;
			BlogMgrData base_template;
			ReadBlogCache(info, out blogs, out comms, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);

			StringBuilder main = new StringBuilder(ReadBaseManageTemplate(info));
			string contents = "";

			switch (param["page"])
			{
				case "0":
					// top
					contents = GenerateManageTop();
					break;
				case "1":
					// info
					contents = GenerateManageInfo(info);
					break;
				case "2":
					// delete - post
					contents = GenerateManageEntryDeletePage(info, blogs);
					break;
				case "3":
					// delete - comment
					contents = GenerateManageCommentDeletePage(info, comms);
					break;
				case "4":
					// cleanup
					contents = GenerateManageCleanup(info);
					break;
				case "5":
					// info
					contents = GenerateManageInfo(info, blogs.Length, comms.Length, trackbacks.Length);
					break;
				case "6":
					// register password
					contents = GenerateManageRegPass(info);
					break;
				case "7":
					// post file
					contents = GenerateManageFileDeletePage(info, files);
					break;
				case "8":
					// special page
					contents = GenerateManageDeleteSpecialPage(info);
					break;
				default:
					return ErrorHtml.Generate("パラメータ(page)が無効です", null);
			}

			main = main.Replace("&contents;", contents);
			return HttpServerSetting.HtmlEncoding.GetBytes(main.ToString());
		}

		private static string ReadBaseManageTemplate(WebHeaderInfo info)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\base.html");
			temp = TemplateFieldReplacer.ReplaceCommonHeaderFields(temp, info);
			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);
			return temp;
		}

		private static string GenerateManageTop()
		{
			return HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\top.html");
		}

		private static string GenerateManageInfo(WebHeaderInfo info, int entries, int comms, int tracks)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\info.html");

			temp = temp.Replace("&entries;", entries.ToString());
			temp = temp.Replace("&comments;", comms.ToString());
			temp = temp.Replace("&trackbacks;", tracks.ToString());

			temp = TemplateFieldReplacer.ReplaceCommonHeaderFields(temp, info);
			return temp;
		}

		private static string GenerateManageInfo(WebHeaderInfo info)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\changeinfo.html");

			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);

			temp = temp.Replace("&category;", TemplateFieldReplacer.GenerateCategoryList(info.Category));
			temp = temp.Replace("&guid;", info.GUID.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%title%", info.Title);

			return temp;
		}

		/// <summary>
		/// Groups entries into one day block per calendar day, relying on the newest-first order of
		/// the entries; a block is flushed when the day changes and once more after the loop for
		/// the last day.
		/// </summary>
		private static string GenerateManageEntryDeletePage(WebHeaderInfo info, BlogData[] blogs)
		{
			string temp = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_entry.html"), info), true);
			string TEMP_DAYS = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_entry_day.html"), info), true);
			string TEMP_ITEM = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_entry_item.html"), info), true);

			StringBuilder _entry_days = new StringBuilder();
			StringBuilder _entry_items = new StringBuilder();
			DateTime _datetemp = DateTime.MaxValue;

			foreach (BlogData data in blogs)
			{
				if (_datetemp.Year != data.Date.Year || _datetemp.Month != data.Date.Month || _datetemp.Day != data.Date.Day)
				{
					if (_datetemp != DateTime.MaxValue)
					{
						string t = ReplaceBlogDate(TEMP_DAYS, _datetemp);
						t = t.Replace("&entry_items;", _entry_items.ToString());
						_entry_days.Append(t);
						_entry_items = new StringBuilder();
					}
					_datetemp = data.Date.Date;
				}
				_entry_items.Append(ReplaceBlogData(TEMP_ITEM, data));
			}

			if (_datetemp != DateTime.MaxValue)
			{
				string t = ReplaceBlogDate(TEMP_DAYS, _datetemp);
				t = t.Replace("&entry_items;", _entry_items.ToString());
				_entry_days.Append(t);
				_entry_items = new StringBuilder();
			}

			return temp.Replace("&entry_days;", _entry_days.ToString());
		}

		private static string GenerateManageCommentDeletePage(WebHeaderInfo info, BlogCommentData[] comms)
		{
			string temp = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_comm.html"), info), true);
			string TEMP_DAYS = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_comm_day.html"), info), true);
			string TEMP_ITEM = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_comm_item.html"), info), true);

			StringBuilder _comm_days = new StringBuilder();
			StringBuilder _comm_items = new StringBuilder();
			// The sort below reorders the array passed in, in place, replacing the
			// BlogDateComparer(1) order that ReadBlogCache gave it.
			DateTime _datetemp = DateTime.MaxValue;

			// 時系列で新しいほうから並び替える
			Array.Sort(comms, new BlogDateComparer(-1));
			
			// ループ
			foreach (BlogCommentData data in comms)
			{
				if (_datetemp.Year != data.Date.Year || _datetemp.Month != data.Date.Month || _datetemp.Day != data.Date.Day)
				{
					if (_datetemp != DateTime.MaxValue)
					{
						string t = ReplaceBlogDate(TEMP_DAYS, _datetemp);
						t = t.Replace("&comm_items;", _comm_items.ToString());
						_comm_days.Append(t);
						_comm_items = new StringBuilder();
					}
					_datetemp = data.Date.Date;
				}
				_comm_items.Append(ReplaceBlogCommentData(TEMP_ITEM, data));
			}

			if (_datetemp != DateTime.MaxValue)
			{
				string t = ReplaceBlogDate(TEMP_DAYS, _datetemp);
				t = t.Replace("&comm_items;", _comm_items.ToString());
				_comm_days.Append(t);
				_comm_items = new StringBuilder();
			}

			return temp.Replace("&comm_days;", _comm_days.ToString());
		}

		private static string GenerateManageFileDeletePage(WebHeaderInfo info, BlogFileData[] files)
		{
			string temp = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_file.html"), info), true);
			string TEMP_ITEM = HttpHtmlGenerator.ReplaceLocalAddress(TemplateFieldReplacer.ReplaceCommonHeaderFields(HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_file_item.html"), info), true);

			StringBuilder items = new StringBuilder();

			// ループ
			foreach (BlogFileData data in files)
			{
				items.Append(ReplaceBlogFileData(TEMP_ITEM, data));
			}

			return temp.Replace("&file_items;", items.ToString());
		}

		private static string GenerateManageDeleteSpecialPage(WebHeaderInfo info)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\del_special.html");

			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);

			temp = temp.Replace("&guid;", info.GUID.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%title%", info.Title);

			return temp;
		}

		private static string GenerateManageCleanup(WebHeaderInfo info)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\cleanup.html");

			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);

			temp = temp.Replace("&guid;", info.GUID.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%title%", info.Title);

			return temp;
		}

		private static string GenerateManageRegPass(WebHeaderInfo info)
		{
			string temp = HttpHtmlGenerator.ReadTemplateFile(@"template\blog\manage\reg.html");

			temp = HttpHtmlGenerator.ReplaceLocalAddress(temp);

			temp = temp.Replace("&guid;", info.GUID.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%title%", info.Title);

			return temp;
		}

		/// <summary>
		/// Returns the GUIDs of raw posts kept in none of the typed results: posts the divider
		/// rejected or could not type, setting posts with unknown titles, and duplicates dropped
		/// during deduplication. It starts from every post and removes each one referenced by a
		/// kept entry, comment, trackback, key, file or setting.
		/// </summary>
		private static Guid[] CleanupPosts(WebPostInfo[] posts, BlogData[] data, BlogCommentData[] comms, BlogTrackbackData[] trackbacks,
			BlogKeyData[] keys, BlogFileData[] files, BlogMgrData about, BlogMgrData css, BlogMgrData desc, BlogMgrData menu,
			BlogMgrData head, BlogMgrData base_template)
		{
			ArrayList array = new ArrayList();
			array.AddRange(posts);

			foreach (BlogData blog in data)
			{
				RemovePost(array, blog.Id);
			}
			foreach (BlogCommentData blog in comms)
			{
				RemovePost(array, blog.Id);			
			}
			foreach (BlogTrackbackData blog in trackbacks)
			{
				RemovePost(array, blog.Id);
			}
			foreach (BlogKeyData blog in keys)
			{
				RemovePost(array, blog.Id);
			}
			foreach (BlogFileData blog in files)
			{
				RemovePost(array, blog.Id);
			}

			if (about != null) RemovePost(array, about.Id);
			if (css != null) RemovePost(array, css.Id);
			if (desc != null) RemovePost(array, desc.Id);
			if (menu != null) RemovePost(array, menu.Id);
			if (head != null) RemovePost(array, head.Id);
			if (base_template != null) RemovePost(array, base_template.Id);

			ArrayList deleteGUIDs = new ArrayList();
			foreach (WebPostInfo info in array)
			{
				deleteGUIDs.Add(info.GUID);
			}

			return (Guid[])deleteGUIDs.ToArray(typeof(Guid));
		}

		/// <summary>
		/// Applies an admin form for one blog. array starts with the cleanup candidates from
		/// CleanupPosts: pages 2 and 3 clear it, page 4 deletes exactly it, and pages 7 and 8 add
		/// to it, so their deletions include the cleanup candidates as well.
		/// </summary>
		public static byte[] ProcessManage(StringDictionary param)
		{
			if (!HttpServer.HasAuthority(param)) throw HttpException.UnauthorizedException;
			
			WebHeaderInfo info;

			try
			{
				Guid id = new Guid(param["id"]);
				info = WebCacheReader.ReadHeader(id);
				if (info == null) throw new Exception();
			}
			catch
			{
				return ErrorHtml.Generate("パラメータ：IDが不正です。", null);
			}

			WebPostInfo[] posts = WebCacheReader.ReadAllPost(info.GUID);
			BlogData[] data;
			BlogCommentData[] comms;
			BlogTrackbackData[] trackbacks;
			BlogKeyData[] keys;
			BlogFileData[] files;
			BlogMgrData about;
			BlogMgrData css;
			BlogMgrData desc;
			BlogMgrData menu;
			BlogMgrData head;
			BlogMgrData base_template;
			ReadBlogCache(info, posts, out data, out comms, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);
			// The cleanup candidates are computed before the page switch from the same posts that
			// produced the typed lists.
			ArrayList array = new ArrayList(CleanupPosts(posts, data, comms, trackbacks, keys, files, about, css, desc, menu, head, base_template));

			switch (param["page"])
			{
				case "1":
					// 基本情報
					if (param["title"] == null) param["title"] = "";
					if (param["category"] == null) param["category"] = "";
					// Both fields are required; the title is cut to 30 characters and the category
					// to 20 before Interface.ManagePage, which receives no GUIDs to delete, and an
					// empty reply counts as success.
					if (param["title"] == "" || param["category"] == "") return GeneratePostError("タイトルまたはカテゴリが空です", info);
					if (param["title"].Length > 30) param["title"] = param["title"].Substring(0, 30);
					if (param["category"].Length > 20) param["category"] = param["category"].Substring(0, 20);
					string temp = Interface.ManagePage(info.GUID, param["title"], param["category"], new Guid[0]);
					if (temp == "") return GeneratePostError("基本情報の更新に成功しました", info);
					return GeneratePostError(temp, info);
				case "2":
					// 本文の削除
					array.Clear();
	
					// 残しておくポスト一覧
					ArrayList deletePost = new ArrayList();
					deletePost.AddRange(posts);

					int count = 0;
				
					// Checkbox keys are del_ followed by the day in their first ten characters, as
					// in del_yyyy/MM/dd..., and the value is the entry title; each raw post whose
					// GUID equals a matching entry's Id is queued.
					foreach (DictionaryEntry o in param)
					{
						if (((string)o.Key).StartsWith("del_"))
						{
							try
							{
								DateTime date = DateTime.Parse(((string)o.Key).Substring(4, 10));
								string title = (string)o.Value;
		
								bool exists = false;
								foreach (BlogData blog in data)
								{
									if (blog.Date.Date == date.Date && blog.Title == title)
									{
										exists = true;
										for (int i = 0; i < deletePost.Count; i++)
										{
											Guid g = ((WebPostInfo)deletePost[i]).GUID;
											if (g.CompareTo(blog.Id) == 0) array.Add(((WebPostInfo)deletePost[i]).GUID);
										}
									}
								}
								// count counts checkboxes that named an existing entry, while
								// postCount below counts the GUIDs sent for deletion.
								if (exists) count++;
							}
							catch
							{
							}
						}
					}

					// 候補削除
					if (array.Count > 0)
					{
						// One Interface.ManagePage call deletes all queued GUIDs while keeping the
						// blog's title and category; a null or empty reply means success.
						string del = Interface.ManagePage(info.GUID, info.Title, info.Category, (Guid[])array.ToArray(typeof(Guid)));
						int postCount = array.Count;
						deletePost.Clear();
						deletePost = null;

						if (del == null || del == "")
							return GeneratePostError("管理更新完了。" + count + "エントリー、" + postCount + "ポスト削除しました。", info);
						return GeneratePostError(del, info);
					}
					return GeneratePostError("削除する記事がありません", info);
				case "3":
					// コメントの削除
					array.Clear();
					foreach (DictionaryEntry o in param)
					{
						if (((string)o.Key).StartsWith("del_"))
						{
							try
							{
								// Comment checkboxes carry the comment GUID as their value; values
								// that do not parse as a Guid are skipped.
								Guid id = new Guid((string)o.Value);
								array.Add(id);
							}
							catch
							{
							}
						}
					}

					if (array.Count > 0)
					{
						string del = Interface.ManagePage(info.GUID, info.Title, info.Category, (Guid[])array.ToArray(typeof(Guid)));
						int commCount = array.Count;
						if (del == null || del == "")
							return GeneratePostError("管理更新完了。" + commCount + "件のコメントを削除しました。", info);
						return GeneratePostError(del, info);
					}
					return GeneratePostError("削除するコメントがありません", info);
				case "4":
					// クリーンアップ
					Guid[] deleteGUIDs = (Guid[])array.ToArray(typeof(Guid));

					if (deleteGUIDs.Length > 0)
					{
						string del = Interface.ManagePage(info.GUID, info.Title, info.Category, deleteGUIDs);
						int cleanCount = deleteGUIDs.Length;
						Array.Clear(deleteGUIDs, 0, deleteGUIDs.Length);
						deleteGUIDs = null;

						if (del == null || del == "")
							return GeneratePostError("クリーンアップ成功。" + cleanCount + "件削除しました。", info);
						return GeneratePostError(del, info);
					}
					return GeneratePostError("クリーンアップ対象データはありませんでした", info);
				case "6":
					// 鍵削除
					if (param.ContainsKey("delete"))
					{
						// delete=all removes every stored password key of the blog; with no keys
						// it only reports that nothing was deleted.
						if (param["delete"] == "all")
						{
							// すべて鍵を削除することを確認した
							Guid[] deleteKeys = new Guid[keys.Length];
							for (int i = 0; i < deleteKeys.Length; i++)
							{
								deleteKeys[i] = keys[i].Id;
							}

							if (deleteKeys.Length > 0)
							{
								string ret = Interface.ManagePage(info.GUID, info.Title, info.Category, deleteKeys);
								if (ret == "")
									return GeneratePostError(deleteKeys.Length + "つの登録パスワードを削除しました。", info);
								return GeneratePostError(ret, info);
							}
							return GeneratePostError("削除する登録パスワードがありませんでした", info);
						}
					}

					// 鍵を新しくする
					string privateKey = "";
					// Registering a password needs the local key file for this blog: its full text
					// is encrypted with user:pass and posted with the subject key. The temporary
					// trip file written by CopyTempTrip exists only around the posting call and is
					// deleted afterwards.
					if (ExistsManageKey(Encoding.ASCII.GetString(info.Trip), out privateKey))
					{
						byte[] encryptedKey = BlogKeyData.Encode(Encoding.ASCII.GetBytes(privateKey), param["user"] + ":" + param["pass"]);

						string tripName = CopyTempTrip(Encoding.ASCII.GetString(info.Trip), info.GUID, param, info, keys);
						Guid keyId = Interface.PostToBbs(info.GUID, "", "", TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip)), encryptedKey, "key");

						try
						{
							File.Delete(tripName);
						}
						catch
						{
						}
						if (keyId != Guid.Empty)
							return GeneratePostError("鍵登録に成功しました", info);
						return GeneratePostError("鍵登録に失敗しました", info);
					}
					return GeneratePostError("管理鍵が見つかりませんでした", info);
				case "7":
					// ファイル削除
					int fcount = 0;
				
					foreach (DictionaryEntry o in param)
					{
						if (((string)o.Key).StartsWith("del_"))
						{
							// File checkboxes carry file names; matching ignores case, and each
							// stored upload with that name is queued.
							string temp_file_name = ((string)o.Value).ToLower();

							foreach (BlogFileData b in files)
							{
								if (b.FileName.ToLower() == temp_file_name)
								{
									array.Add(b.Id);
									fcount++;
								}
							}
						}
					}

					// 候補削除
					if (array.Count > 0)
					{
						string del = Interface.ManagePage(info.GUID, info.Title, info.Category, (Guid[])array.ToArray(typeof(Guid)));
						int postCount = array.Count;
						
						if (del == null || del == "")
							return GeneratePostError("管理更新完了。" + fcount + "個のファイル、" + postCount + "ポストを削除しました。", info);
						else
							return GeneratePostError(del, info);
					}
					return GeneratePostError("削除するファイルがありません", info);
				case "8":
					// 特殊なエントリー
				
					break;
				default:
					return GeneratePostError("エラー", info);
			}

			// Only page 8 reaches this step, since pages 1 to 7 return earlier; specialname
			// selects one setting post to add to the deletion list.
			if (param["specialname"] != null)
			{
				// string.IsInterned returns null for a string not in the intern pool, and null
				// matches no case; the case labels are literals and therefore interned, so an
				// equal value still selects its case.
				switch(string.IsInterned(param["specialname"]))
				{
					case "css":
						if (css != null)
						{
							array.Add(css.Id);
						}
						break;
					case "about":
						if (about != null)
						{
							array.Add(about.Id);
						}
						break;
					case "desc":
						if (desc != null)
						{
							array.Add(desc.Id);
						}
						break;
					case "menu":
						if (menu != null)
						{
							array.Add(menu.Id);
						}
						break;
					case "head":
						if (head != null)
						{
							array.Add(head.Id);
						}
						break;
					case "base":
						if (base_template != null)
						{
							array.Add(base_template.Id);
						}
						break;
				}
			}

			// total counts every GUID sent, the cleanup candidates included.
			string result = Interface.ManagePage(info.GUID, info.Title, info.Category, (Guid[])array.ToArray(typeof(Guid)));
			int total = array.Count;
			
			if (result == null || result == "")
				return GeneratePostError("管理更新完了。計" + total + "ポストを削除しました。", info);
			return GeneratePostError(result, info);
		}

		/// <summary>
		/// Removes only the first post with the given GUID; a list holding that GUID more than once
		/// keeps the others.
		/// </summary>
		private static void RemovePost(ArrayList list, Guid id)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (((WebPostInfo)list[i]).GUID.CompareTo(id) == 0)
				{
					list.RemoveAt(i);
					return;
				}
			}
		}

		/// <summary>
		/// Used for success and error messages alike: the text becomes the contents of the manage
		/// base template.
		/// </summary>
		private static byte[] GeneratePostError(string desc, WebHeaderInfo info)
		{
			string temp = ReadBaseManageTemplate(info);
			temp = temp.Replace("&contents;", desc);
			return HttpServerSetting.HtmlEncoding.GetBytes(temp);
		}

		/// <summary>
		/// Fills four date forms: the invariant long date, yyyy/MM/dd, invariant month and year,
		/// and yyyy/MM; the slash forms match the path parts Generate parses.
		/// </summary>
		private static string ReplaceBlogDate(string temp, DateTime date)
		{
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_date1%", date.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_date2%", date.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_date3%", date.ToString("MMMM yyyy", DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_date4%", date.ToString(@"yyyy\/MM"));
			return temp;
		}

		/// <summary>
		/// Fills the entry fields; the body is the raw stored text, so callers that need rendered
		/// HTML fill %blog_entry_body% beforehand, as GenerateBlog does.
		/// </summary>
		private static string ReplaceBlogData(string temp, BlogData data)
		{
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_body%", data.Body);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_date1%", data.Date.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_date2%", data.Date.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_guid%", data.Id.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_name%", data.Name);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_posted1%", data.Posted.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_posted2%", data.Posted.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_posted_time1%", data.Posted.ToString(TimeFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_posted_time2%", data.Posted.ToString(TimeFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_title%", data.Title);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_entry_title_hash%", data.TitleHash);
			return temp;
		}

		private static string ReplaceBlogFileData(string temp, BlogFileData data)
		{
			// A null RawData is replaced on the object itself, so the size shows as zero and later
			// readers see an empty array.
			if (data.RawData == null) data.RawData = new byte[0];
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_file_size%", TextUtility.SizeToString(data.RawData.Length));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_file_guid%", data.Id.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_file_posted1%", data.Posted.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_file_posted2%", data.Posted.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_file_filename%", data.FileName);
			return temp;
		}

		private static string ReplaceBlogCommentData(string temp, BlogCommentData data)
		{
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_text%", data.Comment);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_date1%", data.Date.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_date2%", data.Date.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_guid%", data.Id.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_name%", data.Name);
			// %blog_comm_id% is a hash of the comment's GUID bytes, while %blog_comm_title_hash%
			// uses the entry title, matching the entry page's path.
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_id%", BlogData.GetTitleHash(data.Id.ToByteArray()));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_title%", data.EntryTitle);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_title_hash%", BlogData.GetTitleHash(data.EntryTitle));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_posted1%", data.Posted.ToString(@"MMMM dd,yyyy hh\:mm tt", DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_posted2%", data.Posted.ToString(@"yyyy\/MM\/dd HH\:mm"));
			if (data.Trip != null)
			{
				string trip = TextUtility.XmlToTrip(Encoding.ASCII.GetString(data.Trip));
				temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_trip%", trip);
				// The diamond is removed from the name and added back only before the trip, so the
				// only diamond in the output precedes the trip; without a trip the name appears
				// with any diamond removed.
				temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_tripname%", data.Name.Replace("◆","") + "◆" + trip);
			}
			else
			{
				temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_trip%", "");
				temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_comm_tripname%", data.Name.Replace("◆",""));
			}
			return temp;
		}

		private static string ReplaceBlogTrackbackData(string temp, BlogTrackbackData data)
		{
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_blogname%", data.BlogName);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_date1%", data.Date.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_date2%", data.Date.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_guid%", data.Id.ToString());
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_quotation%", data.Quotation);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_posted1%", data.Posted.ToString(DateFormat1, DateTimeFormatInfo.InvariantInfo));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_posted2%", data.Posted.ToString(DateFormat2));
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_title%", data.Title);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_entry%", data.EntryTitle);
			temp = TemplateFieldReplacer.ReplaceField(temp, "%blog_track_url%", data.URL);
			return temp;
		}

		/// <summary>
		/// Appends search hits for one blog to temp using the temp_loop item template. Each entry
		/// counts once in totalRes and is matched on its plain-text summary; with include_comm each
		/// of its comments also counts and is matched on the raw comment text. hitRes rises per
		/// matching entry or comment, hitThreads at most once per blog, and the snippet is the text
		/// of the group named summary.
		/// </summary>
		public static void Search(WebHeaderInfo info, Regex regex, string temp_loop, ref StringBuilder temp, string local, bool include_comm, ref int hitThreads, ref int totalRes, ref int hitRes)
		{
			BlogData[] data;
			BlogCommentData[] comms;
			BlogTrackbackData[] trackbacks;
			BlogKeyData[] keys;
			BlogFileData[] files;
			BlogMgrData about;
			BlogMgrData css;
			BlogMgrData desc;
			BlogMgrData menu;
			BlogMgrData head;
			BlogMgrData base_template;
			ReadBlogCache(info, out data, out comms, out trackbacks, out keys, out files, out about, out css, out desc, out menu, out head, out base_template);

			bool hit = false;

			foreach (BlogData blogAndComms in data)
			{
				totalRes++;

				// 個別エントリー
				string entryTarget = GetClearText(info, blogAndComms);
				Match entryMatch = regex.Match(entryTarget);

				if (entryMatch.Success)
				{
					hitRes++;
					string item = TemplateFieldReplacer.ReplaceField(temp_loop, "%_summary%", "..." + HttpUtility.HtmlEncode(entryMatch.Groups["summary"].Value) + "...<br />");
					item = TemplateFieldReplacer.ReplaceField(item, "%_date%", blogAndComms.Posted.ToString("yyyy年MM月dd日 HH時mm分ss秒"));
					item = TemplateFieldReplacer.ReplaceField(item, "%_title%", info.Title + " 「" + blogAndComms.Title + "」");
					item = TemplateFieldReplacer.ReplaceField(item, "%_url%", local + info.GUID.ToString() + blogAndComms.Date.ToString(@"\/yyyy\/MM\/dd\/") + blogAndComms.TitleHash);
					temp.Append(item);
					if (!hit)
					{
						hit = true;
						hitThreads++;
					}
				}

				if (include_comm)
				{
					BlogCommentData[] comms_put = ExtractComments(comms, blogAndComms.Date, blogAndComms.Title);
					StringBuilder _temp = new StringBuilder();
					foreach (BlogCommentData comm in comms_put)
					{
						totalRes++;
						Match match = regex.Match(comm.Comment);
						if (match.Success)
						{
							hitRes++;
							string item = TemplateFieldReplacer.ReplaceField(temp_loop, "%_summary%", "..." + HttpUtility.HtmlEncode(match.Groups["summary"].Value) + "...<br />");
							item = TemplateFieldReplacer.ReplaceField(item, "%_date%", comm.Posted.ToString("yyyy年MM月dd日 HH時mm分ss秒"));
							if (comm.Trip == null)
								item = TemplateFieldReplacer.ReplaceField(item, "%_title%", comm.Name);
							else
								item = TemplateFieldReplacer.ReplaceField(item, "%_title%", comm.Name + "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(comm.Trip)));
							item = TemplateFieldReplacer.ReplaceField(item, "%_url%", local + info.GUID.ToString() + blogAndComms.Date.ToString(@"\/yyyy\/MM\/dd\/") + blogAndComms.TitleHash + "#comments");
							_temp.Append(item);
						}
					}

					if (_temp.Length > 0)
					{
						// When only comments matched, the entry row is added with an empty summary
						// so that the quoted comment hits appear under their entry.
						if (!entryMatch.Success)
						{
							// 必ず表示されるように
							string item = TemplateFieldReplacer.ReplaceField(temp_loop, "%_summary%", "");
							item = TemplateFieldReplacer.ReplaceField(item, "%_date%", blogAndComms.Posted.ToString("yyyy年MM月dd日 HH時mm分ss秒"));
							item = TemplateFieldReplacer.ReplaceField(item, "%_title%", info.Title + " 「" + blogAndComms.Title + "」");
							item = TemplateFieldReplacer.ReplaceField(item, "%_url%", local + info.GUID.ToString() + blogAndComms.Date.ToString(@"\/yyyy\/MM\/dd\/") + blogAndComms.TitleHash);
							temp.Append(item);
							if (!hit)
							{
								hit = true;
								hitThreads++;
							}
						}

						// Comment hits are wrapped in a blockquote placed after their entry's row.
						temp.Append("<blockquote>");
						temp.Append(_temp.ToString());
						temp.Append("</blockquote>");
					}
				}



			}

		}
	}
}
