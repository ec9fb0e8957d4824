/*
 * Serves the management tool's pages. The request's file name is matched against fixed names, and
 * the result is returned as bytes, with the MIME type changed through the ref parameter on some
 * paths. When no fixed name matches, Generate treats the full path first as a 2ch-compatible board
 * URI, then as a file under template\gateway, then under template\xml, and otherwise returns a
 * not-found page. Most page builders read a template, cut it at comment markers such as "<!--BEGIN
 * LOOP-->" and fill one block per thread header taken from Interface.GetWebHeaders or
 * WebCacheReader. Pages that need authority throw HttpException.UnauthorizedException; Generate
 * rethrows HttpException and turns any other exception into an HTML error page.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

using RinGOch.MikanServer.ForGenerator;
using RinGOch.PostProcessors;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 管理ツールのHTML等を生成するためのクラスです
	/// </summary>
	public partial class MenuGenerator
	{
		//HTMLをパラメタから生成
		public const int LIMITMINUTES = 5;
		/// <summary>
		/// Local address prefix, computed once when the type is initialized; search results put it
		/// in front of a page GUID to build result links.
		/// </summary>
		private static string _local
			= HttpHtmlGenerator.CreateLocalAddress();

		/// <summary>
		/// Precondition: param must hold "_filename", and also "_path" when no fixed name matches,
		/// because ToLower is called on both directly. A missing key throws inside the try and
		/// comes back as an error page. mime is assigned only on the 2ch, not-found and exception
		/// paths here, so other responses keep the caller's value unless a nested generator sets
		/// it.
		/// </summary>
		public static byte[] Generate(StringDictionary param, ref string mime)
		{
			// ReSharper disable AssignNullToNotNullAttribute

			try
			{
				// Lowercasing makes the match case-insensitive; for example "/Search.P2P" becomes
				// "search.p2p" once the leading slash is removed.
				string path = param["_filename"].ToLower();
				if (path.StartsWith("/"))
				{
					path = path.Substring(1);
				}

				switch(path)
				{
				case "search.p2p": //検索ページ
					return HttpServerSetting.HtmlEncoding.GetBytes(SearchPage(param));
				case "ignore.p2p": //無視処理
					return ManagementProcessor.ProcessIgnore(param);
				// An empty name, as in a request for "/", gets the same index page as
				// "index.html".
				case "":
				case "index.html": //メニュー表示
					return WebIndexPage(param);
				case "top.html":
					return WebTopPage(param);
				case "menu.html":
					return WebMenuPage(param);
				case "default.css": 
					return HttpServerSetting.HtmlEncoding.GetBytes(
						HttpHtmlGenerator.
						ReadTemplateFile("template\\gateway\\default.css"));
				case "list.html":
					return HttpServerSetting.HtmlEncoding.GetBytes(
						WebListPage(param, false));
				case "index.rdf":
					return HttpServerSetting.HtmlEncoding.GetBytes(
						WebListPage(param, true));
				case "new.html":
					return WebNewPage(param);
				case "certification.png":
					return WebImageCertification();
				case "trip.p2p":
					return TripGeneratorPage(param);
				case "chat.p2p":
					return ChatGenerator.Generate(param);
				case "export.p2p":
					return ExportPage(param);
				case "cachetools.p2p":
					return HttpServerSetting.HtmlEncoding.GetBytes(
						ProcessCacheTool(param));
				case "bbsmenu.html": //2ch互換スレタイ一覧
					// The 2ch-compatible menu is encoded in Shift-JIS rather than in the
					// configured HTML encoding, and so are the dat and subject outputs below.
					return Encoding.GetEncoding("shift-jis").GetBytes(
						TwoChGenerator.GenerateMenu());
				case "manage_wiki.p2p":
				case "manage.p2p":
					return ManageGenerator.Generate(param);
				case "blogmgr.p2p": //blog管理
					return BlogEngine.GenerateManagePage(param, ref mime);
				case "threadinfo.p2p":
					return HttpServerSetting.HtmlEncoding.GetBytes(
						GetThreadInfo(param, ref mime));
				case "all_threads.dat":
					return HttpServerSetting.HtmlEncoding.GetBytes(
						GenerateThreadList());
				}

				// Uses the full path rather than the file name because board URIs have several
				// segments, for example "category/dat/<guid>.dat"; it is lowercased the same way
				// so category matching in Is2chUri sees lowercase text.
				path = param["_path"].ToLower();
				if (path.StartsWith("/"))
				{
					path = path.Substring(1);
				}

				// Is2chUri checks the segment layout first. A .dat request turns the file name,
				// minus its four-character ".dat" suffix, into the thread Guid. A subject.txt
				// request lists the board named by the first segment.
				if (Is2chUri(path))
				{
					mime = "text/plain";
					path = HttpUtility.UrlDecode(path);
					string[] uri = path.Split('/');
					Encoding sjis = Encoding.GetEncoding("shift-jis");
					if (path.ToLower().EndsWith(".dat"))
					{
						//dat
						return sjis.GetBytes(
							TwoChGenerator.GenerateDat(new Guid(uri[2].Substring(
								0, uri[2].Length - 4))));
					}
					if (path.ToLower().EndsWith("subject.txt"))
					{
						//subject
						return sjis.GetBytes(
							TwoChGenerator.GenerateSubject(uri[0]));
					}
					// Reached when neither suffix matches; the catch below returns the message as
					// an error page.
					throw new Exception(
						"不正なURIが渡されました。2ch互換DAT出力時のエラーです");
				}
				
				// The file is looked up relative to the working directory. The combined path is
				// rejected when it contains ".." or no longer starts with the template\gateway
				// directory, and the not-found page is returned instead.
				string filename = Path.Combine(Environment.CurrentDirectory,
					@"template\gateway\" + path);
				if (filename.IndexOf("..") >= 0 || !filename.StartsWith(
					Path.Combine(Environment.CurrentDirectory,@"template\gateway\")))
				{
					mime = "text/html";
					return ErrorHtml.Generate(
						"指定されたファイルが見つかりません。", null);
				}

				// An existing gateway file is returned as its raw bytes, leaving mime as the
				// caller set it.
				if (File.Exists(filename))
				{
					using (var fs = new FileStream(
						filename,FileMode.Open,FileAccess.Read,FileShare.Read))
					{
						// The whole file goes into one buffer sized from the stream length.
						var buf = new byte[fs.Length];
						fs.Read(buf,0,buf.Length);
						fs.Close();
						return buf;
					}
				}

				// Second location, template\xml: ".xml" files there are treated as templates and
				// any other file is returned as raw bytes.
				filename = Path.Combine(Environment.CurrentDirectory,
					@"template\xml\" + path);
				if (File.Exists(filename))
				{
					if (Path.GetExtension(filename).ToLower() == ".xml")
					{
						//XMLファイルはテンプレートに細工してから表示
						var doc = new StringBuilder(
							HttpHtmlGenerator.ReadTemplateFile(
								@"template\xml\" + path));

						// The "&listXML;" placeholder is expanded with the generated thread-list
						// XML before encoding.
						doc.Replace("&listXML;",
							XmlGenerator.GenerateThreadListXML());

						return HttpServerSetting.HtmlEncoding.GetBytes(doc.ToString());
					}
					else
					{
						//ファイルを渡す
						using (var fs = new FileStream(
							filename,FileMode.Open,FileAccess.Read,FileShare.Read))
						{
							var buf = new byte[fs.Length];
							fs.Read(buf,0,buf.Length);
							fs.Close();
							return buf;
						}
					}
				}
				
				//その他、不正なパスが渡された
				mime = "text/html";
				// Neither template directory held the requested file.
				return ErrorHtml.Generate("指定されたファイルが見つかりません。",null);
			}
			catch(HttpException)
			{
				//再送出
				throw;
			}
			catch(Exception ex)
			{
				// Any other failure, such as a missing parameter or a malformed Guid, becomes an
				// HTML error page carrying the exception, with mime reset to text/html.
				mime = "text/html";
				return ErrorHtml.Generate("ゲートウェイのHTMLを生成中に例外が発生しました",ex);
			}
		}
		
		/// <summary>
		/// Returns true only for "category/subject.txt" or "category/dat/&lt;guid&gt;.dat", where
		/// category is "すべて" or a WebCategories entry. For example "news/dat/&lt;guid&gt;.dat"
		/// passes when a category "News" exists and the name before ".dat" parses as a Guid, while
		/// "news/dat/abc.dat" fails the parse and returns false.
		/// </summary>
		private static bool Is2chUri(string path)
		{
			//板一覧の判定
			//板名/subject.txt or 板名/dat/*.dat のいずれかであること
			path=HttpUtility.UrlDecode(path);
			// Backslashes are normalized, so either separator splits the segments.
			path=path.Replace("\\","/");
			string[] uri=path.Split('/');

			if (uri.Length == 0)
				return false;

			bool isDir=false;

			if (uri[0]=="すべて")
				isDir=true;

			foreach(string d in WebCategories.Categories)
			{
				// Only the category side is lowercased here; the caller has already lowercased the
				// path, so a mixed-case category such as "News" still matches "news".
				if (d.ToLower()==uri[0])
				{
					isDir=true;
					break;
				}
			}

			if (!isDir)
				return false;

			if (uri.Length==3)
			{
				bool isDat;
				// Anything other than a "dat" middle segment with a ".dat" file name is rejected
				// before the Guid parse is tried.
				if (!(
					uri[1].ToLower()=="dat" && uri[2].ToLower().EndsWith(".dat")))
					return false;
				try
				{
					// The Guid constructor throws on a malformed string; the catch turns that into
					// false instead of letting it propagate.
					new Guid(uri[2].Substring(0,uri[2].Length-4));
					isDat=true;
				}
				catch
				{
					isDat=false;
				}
				return isDat;
			}
			else if (uri.Length==2 && uri[1].ToLower()=="subject.txt")
				return true;
			return false;
		}

		#region ゲートウェイインデックスページ
		/// <summary>
		/// Returns the fixed index template, encoded with the configured HTML encoding.
		/// </summary>
		private static byte[] WebIndexPage(StringDictionary param)
		{
			return HttpServerSetting.HtmlEncoding.GetBytes(
				HttpHtmlGenerator.ReadTemplateFile(
				@"template\gateway\index.html"));
		}
		#endregion

		#region トッップページ
		/// <summary>
		/// Fills the runtime placeholders of the top-page template: managed heap, working set,
		/// virtual memory, uptime, active connections and version strings. Each metric sits in its
		/// own try, so a value that cannot be read shows "ERROR" in its slot while the other slots
		/// are still filled.
		/// </summary>
		private static string WebTopPageReplaceInfo(string temp)
		{
			var p = Process.GetCurrentProcess();

			//GCメモリ
			try
			{
				// GC.GetTotalMemory(true) forces a collection before measuring, so the figure is
				// the heap size after collection, at the cost of a collection on every view of
				// this page.
				temp=temp.Replace("%_ringoch_mem_manage%",
					TextUtility.SizeToString(GC.GetTotalMemory(true)));
			}
			catch
			{
				temp=temp.Replace("%_ringoch_mem_manage%","ERROR");
			}

			//プロセスメモリ
			try
			{
				temp=temp.Replace("%_p2p_mem_workingset%",
					TextUtility.SizeToString(p.WorkingSet));
			}
			catch
			{
				temp=temp.Replace("%_p2p_mem_workingset%","ERROR");
			}
			try
			{
				temp=temp.Replace("%_p2p_mem_virtual%",
					TextUtility.SizeToString(p.VirtualMemorySize));
			}
			catch
			{
				temp=temp.Replace("%_p2p_mem_virtual%","ERROR");
			}

			//起動時間
			try
			{
				// Uptime is measured from process start and shown as hours:minutes:seconds, with
				// hours not wrapped at 24; for example 26 h 5 min 9 s gives "26:05:09".
				TimeSpan t=DateTime.Now.Subtract(p.StartTime);
				temp=temp.Replace("%_ringoch_info_time%",
					((int)t.TotalHours).ToString("00") + ":" +
					t.Minutes.ToString("00") + ":" +
					t.Seconds.ToString("00"));
			}
			catch
			{
				temp=temp.Replace("%_ringoch_info_time%","ERROR");
			}

			//アクティブ接続数
			try
			{
				temp=temp.Replace("%_ringoch_info_active_connections%",
					HttpServer.ActiveConnections.ToString());
			}
			catch
			{
				temp=temp.Replace("%_ringoch_info_active_connections%","ERROR");
			}
			
			//バージョン
			temp=temp.Replace("%_ringoch_ver%",EngineVersion.RinGOchVersion);
			temp=temp.Replace("%_blog_ver%",EngineVersion.BlogEngineVersion);
			temp=temp.Replace("%_wiki_ver%",EngineVersion.WikiEngineVersion);

			// The Process object is disposed only after every metric has been read from it.
			p.Dispose();
			return temp;
		}

		/// <summary>
		/// Builds the top page. It fills the version and connection count, then keeps the template
		/// text before "&lt;!--BEGIN PROGRAMMABLE--&gt;". Next come one filled loop block per
		/// updated page, or the "no updated" block when the list is empty, and finally the text
		/// after "&lt;!--END PROGRAMMABLE--&gt;". The begin marker must be present, because
		/// otherwise Substring receives -1 and throws, and Generate turns that into an error page.
		/// </summary>
		private static byte[] WebTopPage(StringDictionary param)
		{
			StringBuilder doc=new StringBuilder();
			string temp=HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\top.html");

			//バージョン
			string ver;
			int con;
			Interface.GetInformation(out ver,out con);
			temp=temp.Replace("%_p2p_version%",
				ver).Replace("%_p2p_connections%",con.ToString());

			temp=WebTopPageReplaceInfo(temp);
			//ヘッダの記録(ループ前)
			doc.Append(temp.Substring(0,
				temp.IndexOf(
				"<!--BEGIN PROGRAMMABLE-->")));

			//ソート済み配列を取得
			Guid[] updateList=WebPageUpdateFlag.GetUpdatedPages();

			//ヘッダの記録
			if (updateList.Length > 0)
			{
				string temp_loop=TextUtility.GetMiddleRangeString(temp,
					"<!--BEGIN LOOP-->",
					"<!--END LOOP-->");

				string bbstemp="";
				foreach(Guid guid in updateList)
				{
					//情報取得
					WebHeaderInfo info=WebCacheReader.ReadHeader(guid);
					// Updated pages whose header cannot be read from the cache are left out of the
					// list.
					if (info != null)
					{
						if (info.Type==WebType.FileBoard ||
							info.Type==WebType.ImageBoard ||
							info.Type==WebType.TextOnlyBoard)
						{
							// Board-type pages get the BBS parameter with its slashes removed for
							// %_bbsLatest%; every other type gets an empty string.
							bbstemp=HttpServerSetting.BBSParameter.Replace("/","");
						}
						else
						{
							bbstemp="";
						}

						doc.Append(
							TemplateFieldReplacer.ReplaceGatewayFields(
							temp_loop,
							info,"",0)
							.Replace("%_bbsLatest%",bbstemp));
					}
				}
			}
			else
			{
				//ヘッダが存在しない
				doc.Append(TextUtility.GetMiddleRangeString(temp,
					"<!--BEGIN NO UPDATED-->",
					"<!--END NO UPDATED-->"));
			}

			//ヘッダの記録(ループ後)
			doc.Append(temp.Substring(temp.IndexOf(
				"<!--END PROGRAMMABLE-->")
				+"<!--END PROGRAMMABLE-->".Length));

	
			return HttpServerSetting.HtmlEncoding.GetBytes(doc.ToString());
		}
		#endregion
		
		/// <summary>
		/// Writes one line per known header: the GUID, a tab, then the title with all control and
		/// whitespace characters dropped. Because of this, tabs and line breaks inside titles
		/// cannot break the line format; for example the title "A B\tC" is written as "ABC".
		/// </summary>
		private static string GenerateThreadList()
		{
			var doc = new StringBuilder();
			object[] headers = Interface.GetWebHeaders();
			foreach(WebHeaderInfo header in headers)
			{
				doc.Append(header.GUID.ToString());
				doc.Append('\t');
				string title= header.Title;
				//タブ文字などを消去して出力
				var convert=new StringBuilder(title.Length);
				foreach(char c in title)
				{
					if(!char.IsControl(c)
						&& !char.IsWhiteSpace(c))
					{
						convert.Append(c);
					}
				}

				doc.Append(convert.ToString());
				//改行
				doc.Append(Environment.NewLine);
			}
			return doc.ToString();
		}
		#region ゲートウェイリストページ
		/// <summary>
		/// Builds the gateway list as HTML, or as an RDF feed when isRdf is set. It reads the
		/// template, sorts and filters the headers by query parameters, and pages the result with
		/// start and count. The parameters are: cate (category), order, sort (field), fw (title
		/// word), ft (type), fu (hours since update), fm (hours since creation), start and count.
		/// </summary>
		private static string WebListPage(StringDictionary param,bool isRdf)
		{
			var doc=new StringBuilder();
			int count=0;

			string temp;
			if (isRdf)
				temp=HttpHtmlGenerator.ReadTemplateFile(
					@"template\gateway\index.rdf");
			else
				temp=HttpHtmlGenerator.ReadTemplateFile(
					@"template\gateway\list.html");

			//Rdf用のアレンジ
			if (isRdf)
			{
				temp=HttpHtmlGenerator.ReplaceLocalAddress(temp);
				// The current UTC time fills "&utcNow;"; the escaped colons keep ":" literal
				// instead of using the culture's time separator.
				temp=temp.Replace("&utcNow;",DateTime.UtcNow.ToString("yyyy-MM-dd HH\\:mm\\:ss"));
			}

			//検索パラメタの取得
			string cate=param["cate"];
			bool order=true;
			var headers=Interface.GetWebHeaders();
			// The RDF feed collects at most 50 matching headers, while the HTML list may collect
			// all of them.
			int max=isRdf?50:headers.Length;

			// A missing or unparsable order value leaves order as true.
			try{order=bool.Parse(param["order"]);}catch{}
			if (cate==null)cate="";
			// An empty category or "すべて" means no category filter.
			if (cate=="すべて")cate="";
			var arr=new ArrayList();
			IComparer comp=null;

			// With no sort value or an unknown one, the list is ordered by update time with order
			// as given. title, guid, type and ctg pass the inverted flag, so one order value gives
			// the opposite direction for those four fields compared with update, posts, size and
			// mgr.
			switch(param["sort"])
			{
				default:
					comp=new WebHeaderComparer(WebHeaderComparerField.Update,order);
					break;
				case "title":
					comp=new WebHeaderComparer(WebHeaderComparerField.Title,!order);
					break;
				case "guid":
					comp=new WebHeaderComparer(WebHeaderComparerField.Guid,!order);
					break;
				case "posts":
					comp=new WebHeaderComparer(WebHeaderComparerField.Posts,order);
					break;
				case "size":
					comp=new WebHeaderComparer(WebHeaderComparerField.Size,order);
					break;
				case "mgr":
					comp=new WebHeaderComparer(WebHeaderComparerField.MgrUpdate,order);
					break;
				case "type":
					comp=new WebHeaderComparer(WebHeaderComparerField.Type,!order);
					break;
				case "ctg":
					comp=new WebHeaderComparer(WebHeaderComparerField.Category,!order);
					break;
			}
			Array.Sort(headers,comp);

			//検索属性に合致するWebHeaderの取得
			DateTime last=DateTime.MinValue;
			try
			{
				// Each header is tested against the filters; an entry that throws is skipped by
				// the inner catch, so one bad header does not end the scan.
				for(int i=0;i<headers.Length;i++)
				{
					try
					{
						var info=(WebHeaderInfo)headers[i];

						if (cate!=""&&info.Category.ToLower()!=cate.ToLower())
						{
							//カテゴリが合致しないので飛ばす
							continue;
						}
						if (param["fw"]!=null&&param["fw"]!=""&&info.Title.ToLower().IndexOf(param["fw"].ToLower()) < 0)
						{
							//タイトルに語句が含まれないので飛ばす
							continue;
						}
						// The type filter applies only when ft parses to -3 or more; a missing ft
						// gives int.MinValue and disables it. ft=-2 lets every type through, ft=-1
						// lets the three board types through, and any other value must equal
						// (int)info.Type.
						if (IntegerParse(param["ft"]) >= -3)
						{
							if (IntegerParse(param["ft"]) != -2 &&
								!(IntegerParse(param["ft"]) == -1 &&
								(
								info.Type==WebType.TextOnlyBoard||
								info.Type==WebType.ImageBoard||
								info.Type==WebType.FileBoard)) &&
								IntegerParse(param["ft"]) != (int)info.Type)
							{
								//タイプが合致しないので飛ばす

								continue;
							}
						}
						// fu and fm keep pages updated, or created, within that many hours; for
						// example fu=24 drops a page last updated 30 hours ago, and values of 0 or
						// less disable the filter.
						if (IntegerParse(param["fu"]) > 0)
						{
							if (DateTime.Now.Subtract(
								info.Update).TotalHours
								> IntegerParse(param["fu"]))
							{
								continue;
							}
						}
						if (IntegerParse(param["fm"]) > 0)
						{
							if (DateTime.Now.Subtract(
								info.Created).TotalHours
								> IntegerParse(param["fm"]))
							{
								continue;
							}
						}
						// Cached pages are listed with the header read from the cache, and all
						// others with the header from GetWebHeaders.
						if (WebCacheReader.IsCached(info.GUID))
						{
							arr.Add(WebCacheReader.ReadHeader(info.GUID));
						}
						else
						{
							arr.Add(info);
						}
						// last tracks the newest update among the kept headers for %LATESTUPDATE%;
						// it stays DateTime.MinValue when nothing matches.
						if (last < info.Update)
							last = info.Update;
						
						//指定項目数以上はスキップ
						if (arr.Count >= max)
						{
							break;
						}
					}
					catch{}
				}
			}
			catch{}

			//取得数指定
			int start=IntegerParse(param["start"]);
			int count_items=IntegerParse(param["count"]);
			if (count_items < 1)count_items=20;
			if (start < 0)start=0;

			//indexの記録
			string temp_writer=temp.Substring(
				0,temp.IndexOf("<!--BEGIN LOOP-->"));
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%CATEGORY%",
				cate==""?"すべて":cate);
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%ORDER%",
				(!order).ToString());
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%!ORDER%",
				order.ToString());
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%SORT%",
				param["sort"]);
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FTYPE%",
				param["ft"]);
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,
				"%FT-"+param["ft"]+"%",
				"selected");
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FUPDATE%",
				param["fu"]);
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,
				"%FU-"+param["fu"]+"%",
				"selected");
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FMANAGE%",
				param["fm"]);
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,
				"%FM-"+param["fm"]+"%",
				"selected");
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FWORD%",
				param["fw"]);
			// The newest update is written with its UTC offset (zzz), as feed timestamps require.
			temp_writer = TemplateFieldReplacer.ReplaceField(
				temp_writer, "%LATESTUPDATE%",
				last.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"));
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%START%",
				start.ToString());
			temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%COUNT%",
				count_items.ToString());
			doc.Append(temp_writer);

			//RDFの場合はループ部分を二回生成する
			for(int t=0;t < 2;t++)
			{
				//ループ文の切り出し
				string temp_loop=TextUtility.GetMiddleRangeString(temp,
					"<!--BEGIN LOOP-->",
					"<!--END LOOP-->");
				// The loop runs once for HTML and twice for RDF.
				string bbsTemp="";
				count=0;
				// Rows before start are counted but not written, writing stops once count reaches
				// start+count_items, and ++count gives each row its 1-based position. For example
				// start=20 and count=20 write items 21 to 40 of the collected list.
				foreach(WebHeaderInfo info in arr)
				{
					string updateflag="";
					if (info != null)
					{
						//総カウントを付加
						if (count < start)
						{
							count++;
							continue;
						}
						if (count >= start+count_items)
						{
							break;
						}

						//更新フラグを決定
						if (WebCacheReader.IsCached(info.GUID))
						{
							if (WebPageUpdateFlag.GetFlag(info.GUID,false))
							{
								updateflag="updated";
							}
							else
							{
								updateflag="read";
							}
						}
						else
						{
							if (DateTime.Now.Subtract(info.Update).TotalHours <= 1)
							{
								updateflag="updated-nonread";
							}
							else
							{
								updateflag="nonread";
							}
						}

						//板作成用
						if (
							info.Type==WebType.FileBoard ||
							info.Type==WebType.ImageBoard ||
							info.Type==WebType.TextOnlyBoard)
						{
							bbsTemp=HttpServerSetting.BBSParameter.Replace("/","");
						}
						else
						{
							bbsTemp="";
						}

						//追加
						doc.Append(TemplateFieldReplacer.ReplaceGatewayFields(
							temp_loop,info,updateflag,++count)
							.Replace("%_bbsLatest%",bbsTemp));
					}
				}

				//ループ後の部分を記録
				temp_writer=temp.Substring(temp.IndexOf("<!--END LOOP-->")
					+ "<!--END LOOP-->".Length);

				if (!isRdf)
				{
					//フィールド置換
					//前のページ
					if (start==0)
					{
						temp_writer=temp_writer.Replace(
							TextUtility.GetMiddleRangeString(temp_writer,
							"<!--BEGIN PREV-->",
							"<!--END PREV-->"),"");
					}
					else
					{
						temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,
							"%PREV_START%",
							(start-count_items < 0 ? 0 : start-count_items).ToString());
					}
				
					//次のページ
					if (start+count_items >= arr.Count)
					{
						temp_writer=temp_writer.Replace(
							TextUtility.GetMiddleRangeString(temp_writer,
							"<!--BEGIN NEXT-->",
							"<!--END NEXT-->"),"");
					}
					else
					{
						temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,
							"%NEXT_START%",
							(start+count_items).ToString());
					}

					// The footer gets the same filter fields as the header so that its paging
					// links keep the current search.
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%CATEGORY%",
						cate==""?"すべて":cate);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%ORDER%",
						(!order).ToString());
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%!ORDER%",
						order.ToString());
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%SORT%",
						param["sort"]);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FTYPE%",
						param["ft"]);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FUPDATE%",
						param["fu"]);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FMANAGE%",
						param["fm"]);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%FWORD%",
						param["fw"]);
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%START%",
						start.ToString());
					temp_writer=TemplateFieldReplacer.ReplaceField(temp_writer,"%COUNT%",
						count_items.ToString());
				}

				doc.Append(temp_writer);

				// HTML is finished after one pass. For RDF, the first pass's output becomes the
				// new template, cut at its first remaining "<!--BEGIN LOOP-->", which is the
				// template's second loop block. The second pass fills that block from the same
				// rows and appends what follows it.
				if (!isRdf || isRdf&&t==1)
				{
					break;
				}
				temp=doc.ToString();
				doc=new StringBuilder();
				doc.Append(temp.Substring(0,temp.IndexOf("<!--BEGIN LOOP-->")));
			}

			return doc.ToString();
		}
		#endregion 
		#region 新規ゲートウェイページ
		/// <summary>
		/// Needs authority. When Interface.CanCreatePage allows it, the LIMIT block is removed and
		/// the category list is filled; otherwise the OK block is removed and the remaining wait is
		/// shown in minutes.
		/// </summary>
		private static byte[] WebNewPage(StringDictionary param)
		{
			if(!HttpServer.HasAuthority(param))
			{
				throw HttpException.UnauthorizedException;
			}

			string temp=HttpHtmlGenerator.ReadTemplateFile(
				@"template\gateway\new.html");
			int remain=0;
			if (Interface.CanCreatePage(out remain))
			{
				//記入可能
				//取得
				temp=temp.Replace(
					TextUtility.GetMiddleRangeString(temp,
					"<!--BEGIN LIMIT-->",
					"<!--END LIMIT-->"),"");

				//カテゴリコンボボックスの生成
				string cates="";
				foreach(string cate in WebCategories.Categories)
				{
					// One "<option>" per category, written without a closing tag.
					cates=cates + "<option>" + cate;
				}
				temp=temp.Replace("%CATEGORIES%",cates);
			}
			else
			{
				//エラーか時間制限
				temp=temp.Replace(
					TextUtility.GetMiddleRangeString(temp,
					"<!--BEGIN OK-->",
					"<!--END OK-->")
					,"");

				//フィールド記入
				temp=temp.Replace("%REMAIN%",remain.ToString() + "分");
			}

			return HttpServerSetting.HtmlEncoding.GetBytes(temp);
		}
		#endregion

		#region 画像承認ページ
		/// <summary>
		/// Renders the certification bitmap from Interface as PNG bytes; the bitmap and the stream
		/// are both disposed once the bytes are copied.
		/// </summary>
		private static byte[] WebImageCertification()
		{
			using(var b=Interface.GenerateCertificationImage())
			using(var stream=new MemoryStream())
			{
				b.Save(stream,ImageFormat.Png);
				return stream.ToArray();
			}
		}
		#endregion 

		#region integer値に変換
		/// <summary>
		/// Returns int.MinValue for null or unparsable text. Every caller here compares against a
		/// small threshold or clamps the result, so that value acts as "not given".
		/// </summary>
		private static int IntegerParse(string data)
		{
			try
			{
				return int.Parse(data);
			}
			catch {return int.MinValue;}
		}
		#endregion 
		
		#region トリップ生成

		//トリップ生成ページ
		private static byte[] TripGeneratorPage(StringDictionary param)
		{
			// Needs authority. Each request creates a new 2048-bit RSA key pair, puts the full key
			// XML, HTML-encoded, into the page, and puts in the trip derived from the public-key
			// XML alone.
			if(!HttpServer.HasAuthority(param))
			{
				throw HttpException.UnauthorizedException;
			}

			string temp=HttpHtmlGenerator.ReadTemplateFile(
				@"template\gateway\trip.html");
			using(var rsa = new RSACryptoServiceProvider(2048))
			{
				temp=temp.Replace("%_privateKey%",
					HttpUtility.HtmlEncode(rsa.ToXmlString(true)));

				temp=temp.Replace("%_trip%",
					TextUtility.XmlToTrip(rsa.ToXmlString(false)));
				// Clear releases the key's resources before the using block ends.
				rsa.Clear();
			}
			return HttpServerSetting.HtmlEncoding.GetBytes(temp);
		}
		#endregion 

		#region エクスポート
		
		/// <summary>
		/// Returns raw page content. With "name" it returns the newest version of that wiki page,
		/// and with "post" the body of the post whose GUID matches; all other cases give an empty
		/// array. A request without guid also gets empty bytes, while a malformed Guid or a read
		/// failure gives an error page.
		/// </summary>
		private static byte[] ExportPage(StringDictionary param)
		{
			//ページタイプをかえして終了
			if(param.ContainsKey("guid"))
			{
				try
				{
					Guid guid=new Guid(param["guid"]);
					WebHeaderInfo header=WebCacheReader.ReadHeader(guid);
					WebPostInfo[] posts=WebCacheReader.ReadAllPost(guid);

					if (param.ContainsKey("name"))
					{
						//wiki
						//返答
						return HttpServerSetting.HtmlEncoding.GetBytes(
							WikiGenerator.GetNewestWikiName(posts,header,
							param["name"],Guid.Empty).Body);
					}
					else if (param.ContainsKey("post"))
					{
						//通常
						//ポストがヒットした場合返答
						Guid postGuid=new Guid(param["post"]);
						foreach(WebPostInfo info in posts)
						{
							if (info.GUID.Equals(postGuid))
							{
								//見つかった
								return HttpServerSetting.HtmlEncoding.GetBytes(info.Body);
							}
						}
						//見つからない
						return new byte[0];
					}
					else
					{
						return new byte[0];
					}
				}
				catch(Exception e)
				{
					//処理中に例外が発生
					return ErrorHtml.Generate(
						"エクスポート処理中に例外が発生しました。" +
						"パラメータが不正な可能性があります"
						,e);
				}
			}
			return new byte[0];
		}
		#endregion
		
		#region 検索

		/// <summary>
		/// Replaces the placeholder with "checked" or removes it, so the result page shows the
		/// checkboxes as they were submitted.
		/// </summary>
		private static string ReplaceChecked(
			string temp,
			string id,
			bool check)
		{
			if(check)
			{
				return temp.Replace(id,"checked");
			}
			else
			{
				return temp.Replace(id,"");
			}
		}

		//検索ページのHTML
		private static string SearchPage(StringDictionary param)
		{
			// Needs authority. Without "search" the empty search form is returned. With it, the
			// search text is run as a regular expression over cached pages of the ticked types,
			// and the result page gets counts, elapsed seconds and one block per hit. A checkbox
			// counts as ticked whenever its key is present, whatever its value.
			if(HttpServer.HasAuthority(param))
			{
				if(param.ContainsKey("search"))
				{
					//通常掲示板のチェック
					bool doTextBbs=(param.ContainsKey("textbbs"));

					//画像掲示板のチェック
					bool doImageBbs=(param.ContainsKey("imagebbs"));

					//ファイル掲示板のチェック
					bool doFileBbs=(param.ContainsKey("filebbs"));

					//ブログのチェック
					bool doBlog=(param.ContainsKey("blog"));
					
					//Wikiのチェック
					bool doWiki=(param.ContainsKey("wiki"));

					DateTime now=DateTime.Now;

					string doc=HttpHtmlGenerator.ReadTemplateFile(
						@"template\gateway\search_result.html");
					// The result block is the text between two identical "<!--LOOP-->" markers;
					// the whole marked span is later replaced with the collected results.
					string temp_loop=TextUtility.GetMiddleRangeString(doc,
						"<!--LOOP-->","<!--LOOP-->");
					StringBuilder temp=new StringBuilder();

					//ヘッダを取得
					object[] headers=Interface.GetWebHeaders();
					
					Regex regex=null;
					try
					{
						// Up to 30 characters on each side of a match are captured as "summary".
						// The search text is used as regex syntax, so "a.c" also matches "abc",
						// and an invalid pattern returns the template with a message in place of
						// the results.
						regex=new Regex("(?<summary>.{0,30}"+param["search"]+".{0,30})",
							RegexOptions.IgnoreCase
							|RegexOptions.Compiled
							|RegexOptions.Singleline);
					}
					catch
					{
						return doc.Replace("<!--LOOP-->" + temp_loop + "<!--LOOP-->",
							"不正な正規表現です。検索を実行できません");
					}
					bool hasError=false;

					//集計用
					int count_hit_threads=0;
					int count_hit_res=0;
					int count_res=0;
					int count_threads=0;

					// Uncached pages are skipped and not counted, while count_threads counts every
					// cached page, including those of unticked types.
					foreach(WebHeaderInfo header in headers)
					{
						try
						{
							//キャッシュの無いサーバは検索しない
							if (!WebCacheReader.IsCached(header))
							{
								continue;
							}

							count_threads++;

							//テキスト掲示板
							if ((doTextBbs && header.Type==WebType.TextOnlyBoard )||
								(doImageBbs&&header.Type==WebType.ImageBoard)||
								(doFileBbs&&header.Type==WebType.FileBoard))
							{
								SearchBBSPage(header,regex,
									temp_loop,ref temp,
									ref count_hit_threads,
									ref count_res,
									ref count_hit_res);
							}
							else if (doBlog&&header.Type==WebType.Blog)
							{
								BlogEngine.Search(header,regex,
									temp_loop,ref temp,_local,true,
									ref count_hit_threads,
									ref count_res,
									ref count_hit_res);
							}
							else if (doWiki&&header.Type==WebType.Wiki)
							{
								SearchWikiPage(header,regex,
									temp_loop,ref temp,
									ref count_hit_threads,
									ref count_res,
									ref count_hit_res);
							}
						}
						catch
						{
							// A failure on one page only sets the error note; the scan goes on
							// with the next page.
							hasError=true;
						}
					}

					doc=ReplaceChecked(doc,"%check_text%",doTextBbs);
					doc=ReplaceChecked(doc,"%check_image%",doImageBbs);
					doc=ReplaceChecked(doc,"%check_file%",doFileBbs);
					doc=ReplaceChecked(doc,"%check_wiki%",doWiki);
					doc=ReplaceChecked(doc,"%check_blog%",doBlog);

					if (hasError)
					{
						doc=doc.Replace("&error;",
							"検索中にエラーが発生しました。破損キャッシュ自動削除ツールを試してみてください");
					}
					else
					{
						doc=doc.Replace("&error;","");
					}
					doc=doc.Replace("&totalThreads;",count_threads.ToString());
					doc=doc.Replace("&matchThreads;",count_hit_threads.ToString());
					doc=doc.Replace("&totalPosts;",count_res.ToString());
					doc=doc.Replace("&matchPosts;",count_hit_res.ToString());
					doc=doc.Replace("<!--LOOP-->" + temp_loop + "<!--LOOP-->",
						temp.ToString());
					// Elapsed time is measured from before the template was read.
					doc=doc.Replace("&time;",
						DateTime.Now.Subtract(now).TotalSeconds.ToString());
					doc=TemplateFieldReplacer.ReplaceField(doc,"%search%",param["search"]);
					return doc;
				}
				else
				{
					return HttpHtmlGenerator.ReadTemplateFile(
						@"template\gateway\search.html");
				}
			}
			else
			{
				throw HttpException.UnauthorizedException;
			}
		}
		
		//検索ループのＨＴＭＬ取得
		private static void SearchBBSPage(WebHeaderInfo info,Regex regex,
			string temp_loop,ref StringBuilder temp,ref int hitThreads,
			ref int totalRes,ref int hitRes)
		{
			// Counts every post, and each matching post adds its response ID. Only the first four
			// matches contribute a summary. A page with at least one hit appends one block whose
			// URL is the local address, the page GUID and the comma-joined IDs, for example
			// "<local><guid>/id1,id2,id3" for three hits.
			WebPostInfo[] posts=WebCacheReader.ReadAllPost(info.GUID);
			
			var resList=new StringBuilder();
			var summary="";
			int count=0;
			
			//ポスト内検索
			foreach(WebPostInfo post in posts)
			{
				totalRes++;

				Match match=regex.Match(post.Body);
				if(match.Success)
				{
					hitRes++;
					//HIT!!!!
					//概要に付与
					if(count < 4)
					{
						// The captured text is HTML-encoded before it is placed in the result
						// markup.
						summary = summary
							+ "..."
							+ HttpUtility.HtmlEncode(
							match.Groups["summary"].Value)
							+ "...<br />";
					}

					//レスIDに付与
					resList.Append(
						TextUtility.GuidToResID(
						post.GUID) + ",");
					count++;
				}
			}

			// A page counts as a hit thread once, however many of its posts match.
			if(count > 0)
			{
				//このスレッドはヒットしました
				hitThreads++;
				//HTMLに付与
				temp.Append(TemplateFieldReplacer.ReplaceField(
					TemplateFieldReplacer.ReplaceField(
					TemplateFieldReplacer.ReplaceField(
					TemplateFieldReplacer.ReplaceField(
					temp_loop,
					"%_summary%",summary),
					"%_date%",info.Update.ToString(
					"yyyy年MM月dd日 HH時mm分ss秒")),
					"%_title%",info.Title + " [" + count.ToString() + "レスヒット]"),
					"%_url%",_local+info.GUID.ToString()+ "/" +
					resList.ToString().TrimEnd(',')));
			}
		}

		//検索ループのＨＴＭＬ取得(Wiki)
		private static void SearchWikiPage(WebHeaderInfo info,Regex regex,
			string temp_loop,ref StringBuilder temp,
			ref int hitThreads,ref int totalRes,ref int hitRes)
		{
			// Searches a wiki by page name. Duplicate WikiName values are collapsed, only the
			// newest version of each name is matched, and each matching name appends its own block
			// linking to wiki.p2p?name= with the name URL-encoded. totalRes counts names rather
			// than posts.
			var wiki=new ArrayList();
			var posts=WebCacheReader.ReadAllPost(info.GUID);

			//ポスト内検索
			foreach(WebPostInfo post in posts)
			{
				//含まれていないなら追加
				if(!wiki.Contains(post.WikiName))
				{
					wiki.Add(post.WikiName);
				}
			}

			bool hit=false;

			foreach(string wikiname in wiki)
			{
				totalRes++;

				WebPostInfo post=WikiGenerator.GetNewestWikiName(
					posts,info,wikiname,Guid.Empty);
				Match match=regex.Match(post.Body);
				
				if(match.Success)
				{
					hitRes++;

					//HIT!!!!
					//概要に付与
					string res=TemplateFieldReplacer.ReplaceField(
						temp_loop,
						"%_summary%",
						"..."
						+ HttpUtility.HtmlEncode(match.Groups["summary"].Value)
						+ "...<br />");
					res=TemplateFieldReplacer.ReplaceField(res,
						"%_date%",
						info.Update.ToString("yyyy年MM月dd日 HH時mm分ss秒"));
					res=TemplateFieldReplacer.ReplaceField(res,
						"%_title%",
						info.Title + " 「" + wikiname + "」");
					res=TemplateFieldReplacer.ReplaceField(res,
						"%_url%",
						_local + info.GUID.ToString()
						+ "/wiki.p2p?name="
						+ HttpUtility.UrlEncode(wikiname));

					//置き換えて追加
					temp.Append(res);

					// The hit flag makes the wiki count once in hitThreads even when several names
					// match.
					if(!hit)
					{
						hit=true;
						hitThreads++;
					}
				}
			}
		}
		#endregion
		
		#region キャッシュ作り直しツール
		private static string GenerateCacheToolPage()
		{
			return HttpHtmlGenerator.ReadTemplateFile(
				@"template\gateway\cachetools.html");
		}

		/// <summary>
		/// With type=restore and authority, every cached page is checked by reading all its posts,
		/// and a null post or a read exception marks the page damaged. A damaged page is listed,
		/// passed to Interface.IgnorePage with the argument 2 and then to
		/// Interface.CheckUpdatePage. Any other type returns the tool page without an authority
		/// check.
		/// </summary>
		private static string ProcessCacheTool(StringDictionary param)
		{
			if(param["type"] == "restore")
			{
				if(HttpServer.HasAuthority(param))
				{
					//問題数
					int count=0;
					//キャッシュファイルをチェックして順次リクエスト発行
					object[] headers=Interface.GetWebHeaders();

					//記録用
					var doc=new StringBuilder();

					foreach(WebHeaderInfo header in headers)
					{
						//キャッシュされていないので却下
						if(!WebCacheReader.IsCached(header))
						{
							continue;
						}

						//キャッシュの内容が悪いので却下
						bool isDamaged = false;
						try
						{
							// Reading stops at the first null post, since one is enough to mark
							// the page damaged.
							foreach(WebPostInfo post 
								in WebCacheReader.ReadAllPost(header.GUID))
							{
								if(post == null)
								{
									isDamaged = true;
									break;
								}
							}
						}
						catch
						{
							isDamaged = true;
						}

						if(isDamaged)
						{
							//問題発生
							count++;

							//削除・キャッシュ作り直し
							Guid guid=header.GUID;

							//記録
							doc.Append("<li>" + HttpUtility.HtmlEncode(header.Title) + "：" + guid.ToString() + "</li>");

							//消去
							Interface.IgnorePage(guid,2);

							//作り直し
							Interface.CheckUpdatePage(guid);
						}
					}

					// The basic template shows either the list of re-requested pages or a message
					// that no problems were found.
					if(count > 0)
					{
						return HttpHtmlGenerator.ReadTemplateFile(
							@"template\gateway\basic.html")
							.Replace("%TITLE%",HttpUtility.HtmlEncode("キャッシュチェックの結果"))
							.Replace("%BODY%","問題が見つかりました。以下のスレッドキャッシュを削除しリクエストを発行しました。<br /><ul>" + doc.ToString() + "</ul>");
					}
					else
					{
						return HttpHtmlGenerator.ReadTemplateFile(
							@"template\gateway\basic.html")
							.Replace("%TITLE%",HttpUtility.HtmlEncode("キャッシュチェックの結果"))
							.Replace("%BODY%",HttpUtility.HtmlEncode("問題は見つかりませんでした"));
					}
				}
				else
				{
					throw HttpException.UnauthorizedException;
				}
			}
			else
			{
				return GenerateCacheToolPage();
			}
		}
		#endregion

		#region スレッドリスト取得
		/// <summary>
		/// With "type", returns GetThreadInfoList's text as UTF-8 plain text. With "guid", returns
		/// an XHTML fragment describing that page, using the cached header when there is one and
		/// otherwise the matching header from GetWebHeaders marked as uncached. An unknown GUID, a
		/// malformed GUID or a missing parameter returns an "Error:" string instead.
		/// </summary>
		private static string GetThreadInfo(StringDictionary param,ref string mime)
		{
			if(param.ContainsKey("type"))
			{
				//1行ごとに <> 区切りで 0-Title 1-GUID をかえす
				mime="text/plain; charset=utf-8";
				return GetThreadInfoList(param);
			}
			if(param.ContainsKey("guid"))
			{
				try
				{
					//普段のgetinfo
					//cached 0か1か
					bool hasCache=true;

					//guidを元にWebHeaderInfoをかえす
					Guid guid=new Guid(param["guid"]);
					WebHeaderInfo header=WebCacheReader.ReadHeader(guid);
					//キャッシュか、リストから取得
					if(header == null)
					{
						//キャッシュされてないかも
						//問い合わせ
						hasCache=false;

						object[] headers=Interface.GetWebHeaders();
						foreach(WebHeaderInfo info in headers)
						{
							if(info.GUID == guid)
							{
								header=info;
								break;
							}
						}
					}

					//見つからない場合はエラーをかえす
					if(header == null)
					{
						return "Error:該当するGUIDが見つかりません";
					}
					else
					{
						//HTML...
						StringBuilder temp=new StringBuilder();
						temp.Append("<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\r\n");
						temp.Append("<html xmlns=\"http://www.w3.org/1999/xhtml\">\r\n");
						temp.Append("<head>\r\n");
						temp.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />\r\n");
						temp.Append("<link rel=\"stylesheet\" href=\"threadinfostyles.css\" type=\"text/css\" />");
						temp.Append("</head>\r\n");
						temp.Append("<body>\r\n");

						temp.Append("<span class=\"cap_type\">タイプ：</span><span id=\"type\">"+HttpUtility.HtmlEncode(WebTypeToString.ToString(header.Type))+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_title\">タイトル：</span><span id=\"title\">"+HttpUtility.HtmlEncode(header.Title)+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_category\">カテゴリ：</span><span id=\"category\">"+HttpUtility.HtmlEncode(header.Category)+"</span><br/>\r\n");
						// Dates are formatted with escaped separators, so "/" and ":" stay literal
						// whatever the culture.
						temp.Append("<span class=\"cap_update\">更新日：</span><span id=\"update\">"+HttpUtility.HtmlEncode(header.Update.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss"))+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_managed\">管理更新日：</span><span id=\"managed\">"+HttpUtility.HtmlEncode(header.Created.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss"))+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_posts\">ポスト数：</span><span id=\"posts\">"+header.Posts+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_guid\">GUID：</span><span id=\"guid\">"+HttpUtility.HtmlEncode(header.GUID.ToString())+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_size\">サイズ：</span><span id=\"size\">"+TextUtility.SizeToString(header.Size)+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_hash\">ハッシュ：</span><span id=\"hash\">"+HttpUtility.HtmlEncode(TextUtility.ByteArrayToString(header.Hash))+"</span><br/>\r\n");
						temp.Append("<span class=\"cap_cached\">状態：</span><span id=\"cache\">"+(hasCache?"キャッシュ済み":"キャッシュ未取得")+"</span><br/>\r\n");

						temp.Append("</body></html>");
						return temp.ToString();
					}
				}
				catch
				{
					return "Error:パラメータが不正です";
				}
			}
			else
			{
				return "Error:パラメータが入っていません";
			}
		}

		//情報を取得して通知
		private static string GetThreadInfoList(StringDictionary param)
		{
			// Writes one CRLF-terminated line per header with fields joined by "<>": the title and
			// GUID, plus type, category, update, created, posts, size, hash and cache state when
			// type is "all" in any case. Text fields are HTML-encoded, so a "<>" inside a title
			// becomes "&lt;&gt;" and cannot split a field.
			bool isFull=(param["type"].ToLower().Equals("all"));
			var resData=new StringBuilder();
			object[] headers=Interface.GetWebHeaders();

			foreach(WebHeaderInfo header in headers)
			{
				//タイトルとGUID
				resData.Append(HttpUtility.HtmlEncode(header.Title));
				resData.Append("<>");
				resData.Append(header.GUID.ToString());
				if (isFull)
				{
					//ALLの場合はそれ以降を通知
					resData.Append("<>");
					resData.Append(HttpUtility.HtmlEncode(
						WebTypeToString.ToString(header.Type)));
					resData.Append("<>");
					resData.Append(HttpUtility.HtmlEncode(header.Category));
					resData.Append("<>");
					resData.Append(header.Update.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss"));
					resData.Append("<>");
					resData.Append(header.Created.ToString("yyyy\\/MM\\/dd HH\\:mm\\:ss"));
					resData.Append("<>");
					resData.Append(header.Posts.ToString());
					resData.Append("<>");
					resData.Append(HttpUtility.HtmlEncode(
						TextUtility.SizeToString(header.Size)));
					resData.Append("<>");
					resData.Append(HttpUtility.HtmlEncode(
						TextUtility.ByteArrayToString(header.Hash)));
					resData.Append("<>");
					resData.Append(
						WebCacheReader.IsCached(header.GUID).ToString());
				}
				resData.Append("\r\n");
			}

			return resData.ToString();
		}
		#endregion
	}
}
