/*
 * Turns a board's posts into an HTML page and serves the files tied to it. Generate routes each
 * request by its path: a path whose directory part parses as a GUID goes to ReadBinary, which
 * returns a post's attached data or a JPEG thumbnail. Any other path with a dot is read from the
 * bbs template directory, with XML files getting generated board XML. Anything else goes to
 * GenerateBBS, which sorts all posts, narrows them with RegetPostRange, fills header, per-post and
 * footer templates, and records the newest post GUID so the next view can mark later posts as new.
 * Thumbnails are scaled by SaveThumbnail and cached as JPEG files under ThumbnailDirectory, one
 * folder per thread GUID.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace RinGOch.HtmlGenerators {
	public class BBSGenerator {
		/// <summary>
		/// Resolved once, against the working directory current when the class is first
		/// initialized.
		/// </summary>
		public static string ThumbnailDirectory = Path.Combine(Environment.CurrentDirectory, "Thumbnail");

		#region webHTML自動生成部品

		/// <summary>
		/// Filled by GenerateBBS from the marked sections of res.html. Being static, they keep the
		/// sections loaded by the latest call and are shared by every call.
		/// </summary>
		private static string res_template_text,
			res_template_image,
			res_template_file,
			res_template_text_new,
			res_template_image_new,
			res_template_file_new,
			res_template_abon;

		//パラメータ付きのファイルからBBS情報を返す
		public static byte[] Generate(WebHeaderInfo info, StringDictionary param, out string mime, string trace_id, StringDictionary response) {
			try {
				//パス付きのGUIDのみが指定された時、そのバイナリを返す
				try {
					// param[""] holds the requested path. For "guid/name.jpg" the directory part
					// is the GUID string. Any other path makes the Guid constructor throw, and
					// that exception is swallowed so the request falls through to the template and
					// page cases.
					string dirname = Path.GetDirectoryName(param[""]);
					Guid tguid = new Guid(dirname);
					return ReadBinary(info, param, tguid, dirname, out mime, response);
				} catch (HttpException) {
					// HTTP status exceptions such as 304 or 404 must reach the server unchanged,
					// so they are rethrown before the catch-all.
					throw;
				} catch {
				}

				// Only a dot after the first character counts, so a path beginning with "." is
				// treated as a page request.
				if (param[""].IndexOf(".") > 0) {
					mime = HttpServer.GetMimeType(param[""]);
					#region XMLアクセス
					//XMLならファイルから
					if (param[""].ToLower().EndsWith("xml")) {
						// The XML template carries an &rawData; placeholder that receives the XML
						// generated from the board header.
						StringBuilder tmp = new StringBuilder(HttpHtmlGenerator.ReadTemplateFile(GetBbsTemplatePath(param[""])));
						tmp.Replace("&rawData;", XmlGenerator.GenerateBbsXML(info));

						return HttpServerSetting.HtmlEncoding.GetBytes(tmp.ToString());
					}
					#endregion

					//通常ファイルならファイルから
					return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(GetBbsTemplatePath(param[""])));
				}
				//各レスフィルタ
				return GenerateBBS(info, param, out mime, trace_id);
			} catch (HttpException) {
				throw;
			} catch (Exception ex) {
				// Any other failure becomes an HTML error page, so mime is reset to text/html.
				mime = "text/html";
				return ErrorHtml.Generate("BBSをHTMLに変換中に例外が発生しました。", ex);
			}
		}

		#region オリジナル部品

		/// <summary>
		/// Joins the name onto the relative base directory. It answers 404 when the resolved full
		/// path does not start with the base directory's full path, so names climbing out with ".."
		/// are refused.
		/// </summary>
		private static string GetBbsTemplatePath(string name) {
			const string baseDir = "template\\xml\\bbs\\";
			string path = baseDir + name;
			if (!Path.GetFullPath(path).StartsWith(Path.GetFullPath(baseDir).TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) {
				throw new HttpException(404, "Not Found");
			}
			return path;
		}

		public static byte[] ReadBinary(WebHeaderInfo info, StringDictionary param, Guid id, string fname, out string mime, StringDictionary response) {
			// Left at MinValue when the header is missing or unparsable, so the 304 check below
			// cannot match a real file time.
			DateTime if_modified_since = DateTime.MinValue;
			try {
				if (param.ContainsKey("_If-Modified-Since")) {
					if_modified_since = DateTime.Parse(param["_If-Modified-Since"]);
				}
			} catch {
			}

			// For "photo.thum.jpg", GetFileNameWithoutExtension gives "photo.thum", whose
			// extension ".thum" marks a thumbnail request. "photo.jpg" gives "photo", with no
			// extension.
			bool thumb = Path.GetExtension(Path.GetFileNameWithoutExtension(param[""])).ToLower() == ".thum";

			mime = "*/*";
			try {
				#region サムネイルからの応答
				if (thumb && ExistsThum(info.GUID, id)) {
					DateTime lastTime = new FileInfo(GetThumPath(info.GUID, id)).LastWriteTime;
					// Compared only down to whole seconds, because the If-Modified-Since header
					// carries no finer precision.
					if (lastTime.Date == if_modified_since.Date &&
						lastTime.Hour == if_modified_since.Hour &&
						lastTime.Minute == if_modified_since.Minute &&
						lastTime.Second == if_modified_since.Second) {

						throw new HttpException(304, "Not Modified");
					}

					using (FileStream strm = new FileStream(GetThumPath(info.GUID, id), FileMode.Open, FileAccess.Read, FileShare.Read)) {
						byte[] buf = new byte[strm.Length];
						strm.Read(buf, 0, buf.Length);
						return buf;
					}
				}
				#endregion
				#region 該当レスからの応答
				// Only posts whose GUID equals id and that carry data are answered. The first such
				// post wins.
				foreach (WebPostInfo resInfo in WebCacheReader.ReadAllPostUsingGuid(info.GUID, new Guid[] { id })) {
					if (id.Equals(resInfo.GUID) && resInfo.Data != null) {
						mime = HttpServer.GetMimeType(resInfo.FileName);

						if (thumb) {
							// The thumbnail is empty when the post data could not be decoded as an
							// image. In that case nothing is cached and the empty array is
							// returned.
							byte[] data = SaveThumbnail(resInfo);
							// Caching happens only when the Gateway/SaveThumbnail setting equals
							// "True", ignoring case. A missing setting defaults to "True".
							if (data.Length > 0 && String.Compare(IniMgr.read("Gateway", "SaveThumbnail", Boolean.TrueString), Boolean.TrueString, true) == 0) {
								using (FileStream strm = new FileStream(GetThumPath(info, resInfo), FileMode.Create)) {
									strm.Write(data, 0, data.Length);
								}
								// The file was just written, so the current UTC time serves as its
								// Last-Modified value in RFC 1123 form.
								response.Add("Last-Modified", DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH\\:mm\\:ss ", DateTimeFormatInfo.InvariantInfo) + "GMT");
							}
							return data;
						} else {
							response.Add("Last-Modified", resInfo.Posted.ToUniversalTime().ToString("ddd, dd MMM yyyy HH\\:mm\\:ss ", DateTimeFormatInfo.InvariantInfo) + "GMT");
							return resInfo.Data;
						}
					}
				}
				#endregion
			} catch (HttpException) {
				throw;
			} catch {
			}
			// Reached when no matching post with data exists, or when any non-HTTP error occurred
			// above.
			return null;
		}

		#region BBSHTML生成部

		//BBS.PHP状のHTMLを出す -> 返す文字コードを UTF-8 に変えたので、もしかしたら正常に表示出来ないかも
		public static byte[] GenerateBBS(WebHeaderInfo info, StringDictionary param, out string mime, String trace_id) {
			// The start time feeds the &time; and &html_time; footer fields.
			DateTime start = DateTime.Now;//debug

			try {
				WebPostInfo[] posts_clone;
				mime = HttpServer.GetMimeType("bbs.p2p");

				//キャッシュリードメソッドのクローンを取得する.
				posts_clone = WebCacheReader.ReadAllPost(info.GUID);
				// Post numbers shown on the page are 1-based positions in this sorted array, so
				// every index below depends on this order.
				Array.Sort(posts_clone, new WebPostInfoComparer());

				TimeSpan cache_time = DateTime.Now.Subtract(start);//debug

				WebPostInfo[] posts_range = RegetPostRange(param[""], posts_clone, false);	//表示範囲で絞る

				WebCertificationCache.GetSignErrorList(info.GUID);

				//テンプレート読み込み
				string boardHeaderTemplate = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\header.html"),
					   boardFooterTemplate = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\footer.html"),
					   uploader = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\uploader.html"),
					   viewrange = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\viewrange.html"),
					   triplist = GenerateTripList(),
					   res_template = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\res.html");

				/*取り出しておくres.html*/
				res_template_text = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN TEXT-->", "<!--END TEXT-->");
				res_template_image = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN IMAGE-->", "<!--END IMAGE-->");
				res_template_file = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN FILE-->", "<!--END FILE-->");
				res_template_text_new = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN NEW TEXT-->", "<!--END NEW TEXT-->");
				res_template_image_new = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN NEW IMAGE-->", "<!--END NEW IMAGE-->");
				res_template_file_new = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN NEW FILE-->", "<!--END NEW FILE-->");
				res_template_abon = TextUtility.GetMiddleRangeString(res_template, "<!--BEGIN ABON-->", "<!--END ABON-->");
				/*取り出しておくres.html ここまで*/

				boardHeaderTemplate = boardHeaderTemplate.Replace("%STYLE%", HttpHtmlGenerator.ReadStyleSheet(@"template\bbs\"));

				//for(常に書き込まれていく対象) レス情報を比較して、記録する何かをつくる
				Guid last_guid = WebCertificationCache.GetEndGuid(info.GUID, info.Created);
				StringBuilder tempBuilder = new StringBuilder();
				StringBuilder rangeBuilder = new StringBuilder();

				#region 表示範囲\n 選択肢を作る ($rawData の一部)
				// Builds range options in steps of 100. With 250 posts this gives "1-100",
				// "101-200" and an open-ended "201-". With 200 posts it gives only "1-100" and
				// "101-200".
				for (int i = 0; i < posts_clone.Length; i += 100) {
					String range = (i + 1) + "-" + ((i + 100 <= posts_clone.Length) ? (i + 100).ToString() : "");
					rangeBuilder.Append(viewrange.Replace("%range%", range).Replace("%range_text%", range));
				}
				#endregion

				//テンプレートに反映
				boardHeaderTemplate = TemplateFieldReplacer.ReplaceBbsFields(boardHeaderTemplate, info, null, true, "", 0, uploader, triplist);
				boardHeaderTemplate = boardHeaderTemplate.Replace("%_bbs_rangelink%", rangeBuilder.ToString());

				tempBuilder.Append(boardHeaderTemplate);



				#region for(常に書き込まれていく対象(確認用))
				if (posts_range.Length > 0) {
					// Position of the previously recorded newest post in the full list, found with
					// a WebPostInfo that carries only that GUID. The value is -1 when it is
					// absent.
					int last_guid_index = Array.IndexOf(posts_clone, new WebPostInfo("", "", DateTime.Now, WebCertificationCache.GetEndGuid(info.GUID, info.Created), null, null, "", null));
					Guid[] abon_guids = WebBbsAbon.GetList(info.GUID);

					ArrayList errorposts = new ArrayList(WebCertificationCache.GetSignErrorList(info.GUID));

					// int.MaxValue means no post counts as new until the recorded GUID is met in
					// the range. With no record, -1 makes every post new and puts the _newres
					// anchor before the first one.
					int last_read_index = int.MaxValue;
					if (last_guid == Guid.Empty) last_read_index = -1;

					// When the range leaves out post 1, post 1 is still shown first, provided the
					// range holds more than one post or only the very last post. For example,
					// "l10" on 50 posts shows post 1, then posts 41 to 50.
					if (Array.IndexOf(posts_range, posts_clone[0]) < 0) {
						if (posts_range.Length > 1 ||
							Array.IndexOf(posts_clone, posts_range[0]) == (posts_clone.Length - 1)) {
							#region 特例1選択範囲のうち０番目が最後かつ、一つしかないので、の時
							// 最初以下のスレッド範囲を選択したとき、表示するスレッド情報を含まないように１番目のスレッドを表示する。

							WebPostInfo res = posts_clone[0];

							// Signatures are checked only for posts after the previously recorded
							// position. Earlier posts keep the error list stored in the
							// certification cache.
							if (0 > last_guid_index) {
								if (!res.IsEffectiveSignature())
									errorposts.Add(res.GUID);
							}

							if (Array.IndexOf(abon_guids, res.GUID) < 0) {
								tempBuilder.Append(
								TemplateFieldReplacer.ReplaceBbsFields(
								ChoicePostTemplate(res, false,
								res_template_text, res_template_image, res_template_file,
								res_template_text_new, res_template_image_new, res_template_file_new),
								info, res,
								!errorposts.Contains(res.GUID), GetThumbnailUrl(info, res), 1, uploader, triplist));
							}
							#endregion
						}
					}

					foreach (WebPostInfo res in posts_range) {
						int i = Array.IndexOf(posts_clone, res);
						if (last_guid_index < i) {
							if (!res.IsEffectiveSignature())
								errorposts.Add(res.GUID);
						}

						// Meeting the recorded GUID fixes the read position, so the next post in
						// sequence gets the _newres anchor and later posts get the NEW templates.
						if (res.GUID.Equals(last_guid)) {
							last_read_index = i;
						}

						if (i == (last_read_index + 1)) {
							tempBuilder.Append("<a id=\"_newres\"></a>\r\n");
						}

						bool is_flow_new = i > last_read_index;

						// Posts in the abon list are drawn with the abon template, and their
						// anchors are not turned into links.
						if (Array.IndexOf(abon_guids, res.GUID) < 0) {
							tempBuilder.Append(
								GenerateAnchor(posts_clone,
								res,
								TemplateFieldReplacer.ReplaceBbsFields(
									ChoicePostTemplate(res, is_flow_new,
									res_template_text, res_template_image, res_template_file,
									res_template_text_new, res_template_image_new, res_template_file_new),
									info, res, !errorposts.Contains(res.GUID), GetThumbnailUrl(info, res), (i + 1), "", ""))
								);
						} else {
							tempBuilder.Append(
								TemplateFieldReplacer.ReplaceBbsFields(res_template_abon, info, res, !errorposts.Contains(res.GUID), "", (i + 1), "", "")
							);
						}
					}
					// Stores the newest GUID of the whole thread, not just of the shown range,
					// along with the signature errors. The next view then treats all these posts
					// as already read.
					WebCertificationCache.SetEndGuid(info.GUID, info.Created, posts_clone[posts_clone.Length - 1].GUID, (Guid[])errorposts.ToArray(typeof(Guid)));
				}
				#endregion

				//HTML部終了
				boardFooterTemplate = TemplateFieldReplacer.ReplaceBbsFields(boardFooterTemplate, info, null, true, "", 0, uploader, triplist);

				// Footer timings are seconds with two decimals. &html_time; is the total time
				// minus the cache-reading time.
				boardFooterTemplate = boardFooterTemplate.Replace("&time;", DateTime.Now.Subtract(start).TotalSeconds.ToString("0.00"));
				boardFooterTemplate = boardFooterTemplate.Replace("&cache_time;", cache_time.TotalSeconds.ToString("0.00"));
				boardFooterTemplate = boardFooterTemplate.Replace("&html_time;", DateTime.Now.Subtract(start).Subtract(cache_time).TotalSeconds.ToString("0.00"));

				tempBuilder.Append(boardFooterTemplate);
				// The page is always encoded as UTF-8, while the template files above use
				// HtmlServerSetting.HtmlEncoding.
				return Encoding.UTF8.GetBytes(tempBuilder.ToString());
			} catch {
				throw;
			}
		}

		/// <summary>
		/// A post without data uses the text template. Otherwise its lowercased extension picks the
		/// image or file template, so "photo.PNG" matches ".png". isNewRes chooses the NEW variant
		/// of each.
		/// </summary>
		public static string ChoicePostTemplate(WebPostInfo post, bool isNewRes, string text, string image, string file, string text_new, string image_new, string file_new) {
			if (post.Data == null) {
				return isNewRes ? text_new : text;
			} else {
				if (Array.IndexOf(image_exts, Path.GetExtension(post.FileName).ToLower()) >= 0) {
					return isNewRes ? image_new : image;
				} else {
					return isNewRes ? file_new : file;
				}
			}
		}

		#region サムネイルに関する追加コード
		/// <summary>
		/// For a post GUID g with file "a b.jpg", this gives "g/a+b.thum.jpg", the shape ReadBinary
		/// recognizes as a thumbnail request. It gives "" if building the URL throws.
		/// </summary>
		public static string GetThumbnailUrl(WebHeaderInfo info, WebPostInfo post) {
			try {
				return post.GUID.ToString()
					   + "/"
					   + HttpUtility.UrlEncode(Path.GetFileNameWithoutExtension(post.FileName))
					   + ".thum"
					   + Path.GetExtension(post.FileName);
			} catch {
				return "";
			}
		}
		#endregion

		public static string GenerateTripList() {
			return GenerateTripList("");
		}

		/// <summary>
		/// The first option is blank and always marked selected. A trip equal to def is marked
		/// selected as well. Only the display text is passed through ReplaceHtmlChar.
		/// </summary>
		public static string GenerateTripList(string def) {
			string[] list = Interface.GetTripList();

			StringBuilder builder = new StringBuilder();
			builder.Append("<option value=\"\" selected></option>"); //空白

			foreach (string triptext in list) {
				if (triptext == def) {
					builder.Append("<option value=\"" + triptext + "\" selected>" + HttpHtmlGenerator.ReplaceHtmlChar(triptext) + "</option>");
				} else {
					builder.Append("<option value=\"" + triptext + "\">" + HttpHtmlGenerator.ReplaceHtmlChar(triptext) + "</option>");
				}
			}
			return builder.ToString();
		}

		public static string GenerateAnchor(WebPostInfo[] posts, WebPostInfo post, string html) {
			return new AnchorReplacer(posts, post).Replace(html);
		} 

		#region AnchorReplacer
		internal class AnchorReplacer {
			private WebPostInfo[] _posts;
			private WebPostInfo _anchor_post;

			public AnchorReplacer(WebPostInfo[] posts, WebPostInfo anchor) {
				_posts = posts;
				_anchor_post = anchor;
			}

			public string Replace(string baseHtml) {
				// Matches an escaped ">>" followed by one four-character ID such as "ABCD", a
				// range "ABCD-EFGH", or a comma list "ABCD,EFGH,IJKL". The ID characters come from
				// the Base64 alphabet.
				return Regex.Replace(baseHtml, "(&gt;){2}(?<anc>((([a-zA-Z0-9\\+\\/\\=]{4}-)|(([a-zA-Z0-9\\+\\/\\=]{4},)*)))[a-zA-Z0-9\\+\\/\\=]{4})", GenerateAnchorMatchEvaluator);
			}

			/// <summary>
			/// Replaces each match with a link to "#" plus the captured ID text, and adds an empty
			/// popupblock span whose mouse events call showPopup and hidePopup.
			/// </summary>
			public string GenerateAnchorMatchEvaluator(Match m) {
				return new StringBuilder()
					.Append("<A href=\"#")
					.Append(m.Groups["anc"])
					.Append("\" onmouseover=\"javascript:showPopup(this);\" onmouseout=\"javascript:hidePopup(this)\";>&gt;&gt;")
					.Append(m.Groups["anc"])
					.Append("</a><span onmouseover=\"javascript:showPopup(this);\" onmouseout=\"javascript:hidePopup(this)\"; class=\"popupblock\"></span>")
					.ToString();
			}
		} 
		#endregion

		#region サムネイル作成部品

		/// <summary>
		/// Gives "Thumbnail\{thread GUID}\{post GUID}.jpg", using only the last folder name of
		/// ThumbnailDirectory.
		/// </summary>
		private static string GetThumRelativePath(WebHeaderInfo header, WebPostInfo info) {
			string dirpath = Path.Combine(new DirectoryInfo(ThumbnailDirectory).Name, header.GUID.ToString());
			return Path.Combine(dirpath, info.GUID.ToString() + ".jpg");
		}

		private static string GetThumPath(WebHeaderInfo header, WebPostInfo info) {
			string dirpath = Path.Combine(ThumbnailDirectory, header.GUID.ToString());
			// The thread folder is created as a side effect, so even the existence checks below
			// create it.
			Directory.CreateDirectory(dirpath);
			return Path.Combine(dirpath, info.GUID.ToString() + ".jpg");
		}

		private static bool ExistsThum(WebHeaderInfo header, WebPostInfo info) {
			return File.Exists(GetThumPath(header, info));
		}

		private static string GetThumPath(Guid threadGuid, Guid resGuid) {
			string dirpath = Path.Combine(ThumbnailDirectory, threadGuid.ToString());
			Directory.CreateDirectory(dirpath);
			return Path.Combine(dirpath, resGuid.ToString() + ".jpg");
		}

		private static bool ExistsThum(Guid threadGuid, Guid resGuid) {
			return File.Exists(GetThumPath(threadGuid, resGuid));
		}

		/// <summary>
		/// Scales by the smaller of the width and height ratios, capped at 1 so images are never
		/// enlarged. With limits of 200 by 150, an 800×400 image gives ratios 0.25 and 0.375, so
		/// the thumbnail is 200×100. Sizes are truncated to whole pixels, and it saves as JPEG at
		/// quality 100. Any failure is swallowed and leaves the stream as it was.
		/// </summary>
		public static void SaveThumbnail(WebPostInfo post, Stream strm) {
			try {
				using (Bitmap image = new Bitmap(new MemoryStream(post.Data))) {
					float rw = (float)HttpServerSetting.ThumbnailWidth / image.Width;
					float rh = (float)HttpServerSetting.ThumbnailHeight / image.Height;
					float r = Math.Min(rw, rh);
					if (r > 1f)
						r = 1f;

					using (Bitmap bmp = new Bitmap((int)(image.Width * r), (int)(image.Height * r), PixelFormat.Format32bppArgb)) {
						using (Graphics gfx = Graphics.FromImage(bmp)) {
							gfx.InterpolationMode = HttpServerSetting.ThumbnailInterpolationMode;
							gfx.DrawImage(image, 0, 0, bmp.Width, bmp.Height);
						}
						EncoderParameters eps = new EncoderParameters(1);
						EncoderParameter ep = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
						eps.Param[0] = ep;
						ImageCodecInfo ici = GetEncoderInfo("image/jpeg");
						bmp.Save(strm, ici, eps);
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Returns whatever the stream overload wrote, which is an empty array when decoding or
		/// saving failed.
		/// </summary>
		public static byte[] SaveThumbnail(WebPostInfo post) {
			using (MemoryStream strm = new MemoryStream()) {
				SaveThumbnail(post, strm);
				strm.Flush();

				return strm.ToArray();
			}
		}

		/// <summary>
		/// 指定したマイムタイプの画像エンコーダ情報を返します。
		/// </summary>
		/// <param name="mimeType">検索するマイムタイプ</param>
		/// <returns>特定の画像エンコード情報、或は見つからない場合 null</returns>
		private static ImageCodecInfo GetEncoderInfo(String mimeType) {
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			foreach (ImageCodecInfo encoder in encoders) {
				if (encoder.MimeType == mimeType)
					return encoder;
			}
			// Returns null when no installed encoder reports the requested MIME type.
			return null;
		}

		#endregion

		public static WebPostInfo[] RegetPostRange(string para, WebPostInfo[] posts_clone, bool sort) {
			if (sort) Array.Sort(posts_clone, new WebPostInfoComparer());
			return RegetPostRange(para, posts_clone);
		}

		/// <summary>
		/// Accepts "" for all posts, "lN" for the last N posts, "a-b" for a span of numbers or res
		/// IDs, and otherwise a comma list. "l5" on 3 posts is clamped to all 3.
		/// </summary>
		public static WebPostInfo[] RegetPostRange(string para, WebPostInfo[] posts_clone) {
			if (para == "") {
				return posts_clone;
			}
			//レンジ取得
			if (para.Substring(0, 1) == "l" && TextUtility.IsNumeric(para.Substring(1))) {
				//下の方n
				int count = Math.Min(posts_clone.Length, int.Parse(para.Substring(1)));
				WebPostInfo[] new_posts = new WebPostInfo[count];
				Array.Copy(posts_clone, posts_clone.Length - count, new_posts, 0, count);
				return new_posts;
			}

			#region レスポンスを絞込む処理
			//連続選択範囲
			string[] raws = para.Split('-');
			// Only exactly one dash selects span handling. "1-2-3" falls to the comma branch,
			// where it is read as one unknown ID and yields nothing.
			if (raws.Length > 1 && raws.Length < 3) {
				int onum = 1;
				int num = posts_clone.Length;
				if (raws.Length == 1) {
					if (TextUtility.IsNumeric(raws[0])) {
						onum = num = int.Parse(raws[0]);
					} else {
						onum = num = ToResIndex(posts_clone, raws[0]);
					}
				} else if (raws.Length == 2) {
					// An empty right side runs to the last post, so "5-" on 20 posts selects posts
					// 5 to 20.
					if (TextUtility.IsNumeric(raws[0]) && (TextUtility.IsNumeric(raws[1]) || raws[1] == "")) {
						onum = int.Parse(raws[0]);
						if (raws[1] != "") {
							num = int.Parse(raws[1]);
						} else {
							num = posts_clone.Length;
						}
					} else {
						onum = ToResIndex(posts_clone, raws[0]);
						if (raws[1] != "") {
							num = ToResIndex(posts_clone, raws[1]);
						} else {
							num = posts_clone.Length;
						}
					}
				}

				// Reversed bounds are swapped, so "10-3" selects posts 3 to 10. An upper bound
				// past the end is then clamped to the post count.
				if (num < onum) {
					int temp = num;
					num = onum;
					onum = temp;
				}
				if (num > posts_clone.Length) {
					num = posts_clone.Length;
				}

				// An unknown res ID gives -1 from ToResIndex, which fails this check and yields an
				// empty array. "3-5" copies array indexes 2 to 4.
				if (onum > 0 && num > 0 && num <= posts_clone.Length && onum <= num) {
					WebPostInfo[] posts = new WebPostInfo[num - onum + 1];
					Array.Copy(posts_clone, onum - 1, posts, 0, posts.Length);
					return posts;
				} else {
					return new WebPostInfo[0];
				}
			} else {
				//カンマで区切られた特定対象
				string[] targets = para.Split(',');
				if (targets.Length > 0) {
					ArrayList list = new ArrayList();
					foreach (string text in targets) {
						try {
							if (TextUtility.IsNumeric(text)) {
								list.Add(posts_clone[int.Parse(text) - 1]);
							} else {
								list.Add(posts_clone[ToResIndex(posts_clone, text) - 1]);
							}
						} catch {
						}
					}
					return (WebPostInfo[])list.ToArray(typeof(WebPostInfo));
				}
			}
			#endregion

			return posts_clone;
		}

		public static WebPostInfo[] GetPostRange(string para, WebPostInfo[] posts_clone) {
			// An empty post list returns an empty array before any range is parsed.
			if (posts_clone.Length == 0) {
				return new WebPostInfo[0];
			}
			return RegetPostRange(para, posts_clone, false);
		}

		/// <summary>
		/// IDからindexを求めます。
		/// </summary>
		private static int ToResIndex(WebPostInfo[] posts, string id) {
			int i = 1;
			foreach (WebPostInfo post in posts) {
				if (TextUtility.GuidToResID(post.GUID) == id) {
					return i;
				}
				i++;
			}
			return -1;
		}

		#endregion

		/// <summary>
		/// Lowercase extensions, matched against the lowercased file extension in
		/// ChoicePostTemplate.
		/// </summary>
		static readonly string[] image_exts = new string[] { ".jpg", ".jpeg", ".png", ".gif", ".ico" };

		#endregion

		#endregion
	}
}
