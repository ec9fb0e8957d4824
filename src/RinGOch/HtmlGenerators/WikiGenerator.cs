/*
 * Serves a wiki view of one board's cached posts as HTTP responses. Generate first treats a
 * request whose directory part parses as a GUID as an attachment download. Any other request is
 * routed by its file name to a builder for the page, edit form, preview, name list, history,
 * attachment page or attachment list. Each page builder loads every post for info.GUID and uses
 * GetNewestWikiName to choose the post for a name. It then joins a filtered header template, a
 * body and a footer, with TemplateFieldReplacer filling placeholders. Exceptions other than
 * HttpException become an error HTML page, so 304 responses still propagate.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Collections;
using RinGOch;
using RinGOch.WikiEngine;
namespace RinGOch.HtmlGenerators {
	/// <summary>
	/// Wikiジェネレータ
	/// </summary>
	public class WikiGenerator {
        /// <summary>
        /// parameters[""] holds the request path and is rewritten here to its default. The mime out
        /// value is set on every return path, and response receives extra headers such as
        /// Last-Modified.
        /// </summary>
        public static byte[] Generate(WebHeaderInfo info, StringDictionary parameters, out string mime, StringDictionary response) {
            try {
                // A path like "<guid>/file.png" yields the GUID as its directory. Any other path
                // makes new Guid throw, including a null directory, and the empty catch below
                // falls through to page routing. Once the GUID parses, ReadAttachFile's result is
                // returned even when it is null.
                string dirname = Path.GetDirectoryName(parameters[""]);
                Guid id = new Guid(dirname);
                return ReadAttachFile(info, parameters, id, out mime, response);
            } catch (HttpException) {
                throw;
            } catch {
            }

            // A missing or empty path is served as the main wiki page.
            if (parameters[""] == null || parameters[""].Equals("")) {
                parameters[""] = "wiki.p2p";
            }

            // && binds tighter than ||, so this reads as (an explicit empty name) or (wiki.p2p
            // with no name). For example, list.p2p without a name keeps no name, while wiki.p2p
            // without one gets FrontPage.
            if ((parameters.ContainsKey("name") && parameters["name"] == "") ||
               parameters[""].ToLower().Equals("wiki.p2p") && !parameters.ContainsKey("name")) {
                parameters["name"] = "FrontPage";
            }
            // The HTML and CSS branches overwrite this, and only the default branch keeps the type
            // derived from the path.
            mime = HttpServer.GetMimeType(parameters[""].ToLower());

            try {
                switch (parameters[""].ToLower()) {
                    case "edit.p2p":
                        mime = "text/html";
                        return HttpServerSetting.HtmlEncoding.GetBytes(GenerateWikiEditPage(info, parameters));
                    case "list.p2p":
                        mime = "text/html";
                        return HttpServerSetting.HtmlEncoding.GetBytes(GenerateWikiList(info, parameters));
                    case "history.p2p":
                        mime = "text/html";
                        return HttpServerSetting.HtmlEncoding.GetBytes(GenerateWikiHistory(info, parameters));
                    case "preview.p2p":
                        mime = "text/html";
                        return HttpServerSetting.HtmlEncoding.GetBytes(GenerateWikiPreviewPage(info, parameters));
                    case "default.css":
                        mime = "text/css";
                        return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\default.css"));
                    // With a name this lists that page's attachments. Without one it lists the
                    // attachments of every page.
                    case "attach.p2p":
                        mime = "text/html";
                        if (parameters.ContainsKey("name")) {
                            return HttpServerSetting.HtmlEncoding.GetBytes(GenerateAttachPage(info, parameters));
                        } else {
                            return HttpServerSetting.HtmlEncoding.GetBytes(GenerateAttachFileList(info, parameters));
                        }
                    case "":
                    case "wiki.p2p":
                    // Any unrecognised file name also renders a wiki page.
                    default: //編集以外の表示
                        return HttpServerSetting.HtmlEncoding.GetBytes(GenerateWikiPage(info, parameters));
                }
            } catch (HttpException) {
                throw;
            } catch (Exception ex) {
                mime = "text/html";
                return ErrorHtml.Generate("Wikiページの生成中に例外が発生しました", ex);
            }
        }


        /// <summary>
        /// Chooses the post shown for wikiname, where an empty name means FrontPage. Note that it
        /// sorts the caller's array in place. A post whose GUID equals id wins outright. Otherwise
        /// the result is the latest Posted among considered posts, and null when no post matches.
        /// Posts stop being considered once a post signed with info.Trip under a valid signature
        /// has been seen, except further such signed posts. The outcome therefore depends on the
        /// comparer's order. Example: A (unsigned, Posted 5), B (signed, 3), C (unsigned, 9) in
        /// that order. A becomes newest, B is considered but older and sets the flag, and C is
        /// skipped, so the result is A.
        /// </summary>
        public static WebPostInfo GetNewestWikiName(WebPostInfo[] posts, WebHeaderInfo info, string wikiname, Guid id) {
            if (wikiname == "") {
                wikiname = "FrontPage";
            }
            WebPostInfo newest = null;
            bool foundOwnerPost = false;
            Array.Sort(posts, new WebPostInfoComparer());
            foreach (WebPostInfo wpi in posts) {
                if (wpi.WikiName == wikiname) {
                    if (wpi.GUID.Equals(id)) {
                        newest = wpi;
                        break;
                    }
                    //ここ要注意
                    bool considered = !foundOwnerPost;

                    //ローカルトリップが設定された記事は、誰も違うトリップで編集することは出来ません
                    if (wpi.Trip != null && ByteArrayComparer.Compare(wpi.Trip, info.Trip) == 0 && wpi.IsEffectiveSignature()) {
                        foundOwnerPost = true;
                        considered = true;
                    }

                    // Ties on Posted keep the earlier post in sorted order, because the comparison
                    // is strict.
                    if (considered) {
                        if (newest == null) {
                            newest = wpi;
                        } else if (newest.Posted < wpi.Posted) {
                            newest = wpi;
                        }
                    }
                }
            }
            return newest;
        }
		/// <summary>
		/// Renders one page by name, or by a specific post when param["id"] is a GUID. A missing id
		/// makes new Guid(null) throw, which leaves Guid.Empty, so only the newest-post rule
		/// applies.
		/// </summary>
		private static string GenerateWikiPage(WebHeaderInfo info, StringDictionary param) {
			// The start time feeds the footer's &time; value, which is the elapsed seconds to two
			// decimals, such as 0.12.
			DateTime time = DateTime.Now;

            string header = ReadPageHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadPageHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            Guid id = Guid.Empty;
            string wikiname = param["name"];
            if (wikiname == null) {
                wikiname = "";
            }
            try {
                id = new Guid(param["id"]);
            } catch {
                id = Guid.Empty;
            }

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            WebPostInfo wpi = GetNewestWikiName(accepted_posts, info, wikiname, id);
            // isFirstPage is passed by reference through the header, body and footer replacements,
            // so state set by an earlier replacement is seen by later ones.
            bool isFirstPage = true;
            if (wpi != null) {
                // A post without Data is a text page and its Body goes through the wiki engine. A
                // post with Data is an attachment and gets the attachment info template instead.
                if (wpi.Data == null) {
                    header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts, ref isFirstPage);
                    string body = Engine.Transform(wpi.Body, info, accepted_posts, wpi);
                    footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts, ref isFirstPage).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&time;",
                        (DateTime.Now - time).TotalSeconds.ToString("0.00"));
                    return header + body + footer;
                } else {
                    header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts, ref isFirstPage);
                    // The shown file name is the text after the first ":\0". For "\0Foo:\0a.png",
                    // IndexOf gives 4, and adding 2 gives "a.png".
                    string attachpage = TemplateFieldReplacer.ReplaceField(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_attach_info.html"), "%_wiki_attach_filename%", wpi.FileName.Substring(wpi.FileName.IndexOf(":\0") + 2));
                    string body = Engine.Transform(TemplateFieldReplacer.ReplaceWikiFields(attachpage, info, wpi, accepted_posts, ref isFirstPage),
                        info, accepted_posts, wpi);
                    footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts, ref isFirstPage).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&time;",
                        (DateTime.Now - time).TotalSeconds.ToString("0.00"));
                    return header + body + footer;
                }
            } else {
                // No post has this name, so a placeholder post with an empty GUID lets the
                // templates and the "no such page" body still render the requested name.
                wpi = new WebPostInfo("", "", DateTime.Now, Guid.Empty, null, null, wikiname, null);
                header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts, ref isFirstPage);
                string body = Engine.Transform(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_noname.html"), info, accepted_posts, wpi);
                footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts, ref isFirstPage).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&time;",
                    (DateTime.Now - time).TotalSeconds.ToString("0.00"));
                return header + body + footer;
            }
        }

        /// <summary>
        /// Lists every page name once, sorted, each filled from its newest post. The text before
        /// BEGIN LOOP and after END LOOP is emitted once, and the loop body is emitted once per
        /// name.
        /// </summary>
        private static string GenerateWikiList(WebHeaderInfo info, StringDictionary param) {
            StringBuilder sb = new StringBuilder();
            DateTime time = DateTime.Now;
            string header = ReadListHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadListHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string listpage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_list.html");

            string loop = TextUtility.GetMiddleRangeString(listpage, "<!--BEGIN LOOP-->", "<!--END LOOP-->");

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            ArrayList names = new ArrayList();
            header = TemplateFieldReplacer.ReplaceWikiFields(header, info, null, accepted_posts);
            // If the list template lacks the loop markers, IndexOf returns -1, Substring throws,
            // and Generate turns that into an error page.
            sb.Append(TemplateFieldReplacer.ReplaceCommonHeaderFields(listpage.Substring(0, listpage.IndexOf("<!--BEGIN LOOP-->")), info));
            foreach (WebPostInfo wpi in accepted_posts) {
                // Empty names and names starting with NUL are left out. The empty name is
                // FrontPage's default, so it never appears in this list.
                if (wpi.WikiName != null && !wpi.WikiName.Equals("") && !names.Contains(wpi.WikiName) && !wpi.WikiName.StartsWith("\0", StringComparison.Ordinal)) {
                    names.Add(wpi.WikiName);
                }
            }
            // ArrayList.Sort uses the default string comparer, so the order is culture-aware
            // rather than ordinal.
            names.Sort();
            foreach (string wikiname in names) {
                sb.Append(TemplateFieldReplacer.ReplaceWikiFields(loop, info, GetNewestWikiName(accepted_posts, info, wikiname, Guid.Empty), accepted_posts));
            }
            sb.Append(TemplateFieldReplacer.ReplaceCommonHeaderFields(listpage.Substring(listpage.IndexOf("<!--END LOOP-->") + "<!--END LOOP-->".Length), info));
            footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, null, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&time;",
                (DateTime.Now - time).TotalSeconds.ToString("0.00"));
            return header + sb.ToString() + footer;
        }
        /// <summary>
        /// Builds the edit form for the page's newest post, or for the post with the given id. A
        /// page whose chosen post carries info.Trip is locked unless a manage key for that trip
        /// exists. With the key, the trip list preselects the page's trip so the edit can be signed
        /// the same way.
        /// </summary>
        private static string GenerateWikiEditPage(WebHeaderInfo info, StringDictionary param) {
            DateTime time = DateTime.Now;
            string header = ReadEditHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadEditHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string editpage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_edit.html");
            string wikiname = param["name"];
            if (wikiname == null) {
                wikiname = "";
            }
            Guid id = Guid.Empty;
            try {
                id = new Guid(param["id"]);
            } catch {
                id = Guid.Empty;
            }

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            WebPostInfo wpi = GetNewestWikiName(accepted_posts, info, wikiname, id);

            String triplist = "";
            // The lock applies only when the chosen post's Trip matches info.Trip byte for byte.
            // Posts with other trips, or without a trip, stay editable.
            if (wpi != null && wpi.Trip != null && ByteArrayComparer.Compare(wpi.Trip, info.Trip) == 0) {
                if (KeyTools.ExistsManageKey(Encoding.ASCII.GetString(info.Trip))) {
                    triplist = GenerateTripList(info, TextUtility.XmlToTrip(Encoding.ASCII.GetString(wpi.Trip)));
                } else {
                    header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts);
                    // &d; becomes a 14-digit local timestamp, and it is filled only on the edit
                    // and preview footers.
                    footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&d;",
                        DateTime.Now.ToString("yyyyMMddHHmmss")).
                        Replace("&time;", (DateTime.Now - time).TotalSeconds.ToString("0.00"));
                    return header + HttpUtility.HtmlEncode(wpi.WikiName) + "はロック中のため編集できません" + footer;
                }
            }
            // An empty list here means no lock-specific list was built, so the default list
            // without preselection is used.
            if (triplist.Equals("")) {
                triplist = GenerateTripList(info);
            }

            editpage = TemplateFieldReplacer.ReplaceField(editpage, "%_bbs_triplist%", triplist);

            if (wpi != null) {
                editpage = TemplateFieldReplacer.ReplaceWikiFields(editpage, info, wpi, accepted_posts);
            } else {
                // A new page gets a fresh GUID here, whereas the view page uses Guid.Empty for its
                // placeholder.
                wpi = new WebPostInfo("", "", DateTime.Now, Guid.NewGuid(), null, null, wikiname, null);
                editpage = TemplateFieldReplacer.ReplaceWikiFields(editpage, info, wpi, accepted_posts);
            }
            // FileName starting with NUL marks attachment or other special data. The thrown
            // message reaches the user through Generate's error page.
            if (!wpi.FileName.Equals("") && wpi.FileName.StartsWith("\0", StringComparison.Ordinal)) {
                throw new Exception("このWikiページは特殊データのため編集することは出来ません。");
            }


            header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts);
            footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&d;",
                DateTime.Now.ToString("yyyyMMddHHmmss")).
                Replace("&time;", (DateTime.Now - time).TotalSeconds.ToString("0.00"));
            return header + editpage + footer;

        }
        /// <summary>
        /// Renders a preview from the submitted editor, body and trip fields without saving
        /// anything. It reuses the existing page's GUID when one is found, and otherwise uses a new
        /// GUID, so the form round-trips to the same post identity.
        /// </summary>
        public static string GenerateWikiPreviewPage(WebHeaderInfo info, StringDictionary param) {
            DateTime time = DateTime.Now;
            string header = ReadEditHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadEditHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string editpage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_preview.html");
            string wikiname = param["name"];
            if (wikiname == null) {
                wikiname = "";
            }
            Guid id = Guid.Empty;
            try {
                id = new Guid(param["id"]);
            } catch {
                id = Guid.Empty;
            }

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            WebPostInfo wpi = GetNewestWikiName(accepted_posts, info, wikiname, id);

            editpage = TemplateFieldReplacer.ReplaceField(editpage, "%_editor%", param["editor"]);
            // The submitted trip stays selected in the regenerated list, so a second submit keeps
            // the same choice.
            editpage = TemplateFieldReplacer.ReplaceField(editpage, "%_bbs_triplist%", GenerateTripList(info, param["trip"]));

            if (wpi != null) {
                wpi = new WebPostInfo(param["editor"], param["body"], DateTime.Now, wpi.GUID, null, null, wikiname, null);
                editpage = TemplateFieldReplacer.ReplaceWikiFields(editpage, info, wpi, accepted_posts);
            } else {
                wpi = new WebPostInfo(param["editor"], param["body"], DateTime.Now, Guid.NewGuid(), null, null, wikiname, null);
                editpage = TemplateFieldReplacer.ReplaceWikiFields(editpage, info, wpi, accepted_posts);
            }


            // The engine transforms the unsaved body against the stored posts, so links to
            // existing pages resolve just as they would after saving.
            editpage = TemplateFieldReplacer.ReplaceField(editpage, "%_wiki_preview%", Engine.Transform(param["body"], info, accepted_posts, wpi));



            header = TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts);
            footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&d;",
                DateTime.Now.ToString("yyyyMMddHHmmss")).
                Replace("&time;", (DateTime.Now - time).TotalSeconds.ToString("0.00"));
            return header + editpage + footer;
        }
        /// <summary>
        /// Lists every post grouped by page name. Posts are in the reverse of WebPostInfoComparer's
        /// order, and names follow the order in which they first appear in that list. Unlike the
        /// name list, this includes the empty name, which is shown as FrontPage.
        /// </summary>
        private static string GenerateWikiHistory(WebHeaderInfo info, StringDictionary param) {
            StringBuilder sb = new StringBuilder();
            DateTime time = DateTime.Now;
            string header = ReadHistoryHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadHistoryHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string historypage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_history.html");

            string pageloop = TextUtility.GetMiddleRangeString(historypage, "<!--BEGIN PAGE LOOP-->", "<!--END PAGE LOOP-->");

            // %TITLE% is filled here only for the part before the page loop.
            sb.Append(TemplateFieldReplacer.ReplaceCommonHeaderFields(historypage.Substring(0, historypage.IndexOf("<!--BEGIN PAGE LOOP-->")).Replace("%TITLE%", info.Title), info));

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            Array.Sort(accepted_posts, new WebPostInfoComparer());
            // The reversal flips the comparer's order, and both the name order and each page's
            // post order follow from it.
            Array.Reverse(accepted_posts);
            ArrayList names = new ArrayList();
            foreach (WebPostInfo wpi in accepted_posts) {
                if (wpi.WikiName != null && !names.Contains(wpi.WikiName) && !wpi.WikiName.StartsWith("\0", StringComparison.Ordinal)) {
                    names.Add(wpi.WikiName);
                }
            }


            foreach (string wikiname in names) {
                // The inner loop body and the text before it are cut from the page block afresh
                // for each name, so every name starts from the unmodified template.
                string loop = TextUtility.GetMiddleRangeString(pageloop, "<!--BEGIN LOOP-->", "<!--END LOOP-->");
                string pageBlock = pageloop.Substring(0, pageloop.IndexOf("<!--BEGIN LOOP-->"));
                foreach (WebPostInfo post in accepted_posts) {
                    if (wikiname.Equals(post.WikiName)) {
                        // A poster name is shown as a full-width space then "( name )". An empty
                        // name adds nothing.
                        string namereplaced = TemplateFieldReplacer.ReplaceField(loop, "%_post_name%", post.Name == "" ? "" : "　( " + post.Name + " )");
                        pageBlock += TemplateFieldReplacer.ReplaceCommonPostFields(namereplaced, post);
                    }
                }
                // %_wikiname% is replaced after the posts are appended, so a posted value
                // containing that token would be replaced as well.
                pageBlock = TemplateFieldReplacer.ReplaceField(pageBlock, "%_wikiname%", wikiname.Equals("") ? "FrontPage" : wikiname);
                pageBlock += pageloop.Substring(pageloop.IndexOf("<!--END LOOP-->") + "<!--END LOOP-->".Length);
                sb.Append(pageBlock);
            }
            sb.Append(TemplateFieldReplacer.ReplaceCommonHeaderFields(historypage.Substring(historypage.IndexOf("<!--END PAGE LOOP-->") + "<!--END PAGE LOOP-->".Length), info));
            header = TemplateFieldReplacer.ReplaceWikiFields(header, info, null, accepted_posts);
            footer = TemplateFieldReplacer.ReplaceWikiFields(footer, info, null, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).Replace("&time;",
                (DateTime.Now - time).TotalSeconds.ToString("0.00"));
            return header + sb.ToString() + footer;
        }

        /// <summary>
        /// Shows one page's attachments together with an upload form that carries the trip list.
        /// Attachments are posts with Data whose FileName starts with NUL, the page's WikiName,
        /// then ":\0". They are listed in the reverse of the comparer's order, each labeled with
        /// the text after that prefix.
        /// </summary>
        private static string GenerateAttachPage(WebHeaderInfo info, StringDictionary param) {
            StringBuilder sb = new StringBuilder();
            DateTime time = DateTime.Now;
            string header = ReadAttachHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadAttachHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string listpage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_attach.html");
            string loop = TextUtility.GetMiddleRangeString(listpage, "<!--BEGIN LOOP-->", "<!--END LOOP-->");

            string wikiname = param["name"];
            if (wikiname == null) {
                wikiname = "";
            }
            Guid id = Guid.Empty;
            try {
                id = new Guid(param["id"]);
            } catch {
                id = Guid.Empty;
            }

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            WebPostInfo wpi = GetNewestWikiName(accepted_posts, info, wikiname, id);
            if (wpi == null) {
                wpi = new WebPostInfo("", "", DateTime.Now, Guid.Empty, null, null, wikiname, null);
            }
            // Attachment operations are refused when the chosen post is itself special data, that
            // is, when its FileName begins with NUL.
            if (wpi.FileName != null && wpi.FileName.StartsWith("\0", StringComparison.Ordinal)) {
                throw new Exception("指定されたWikiNameは特殊ページをあらわしているので、添付関連操作は実行できません");
            }


            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(header, info, wpi, accepted_posts));
            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(listpage.Substring(0, listpage.IndexOf("<!--BEGIN LOOP-->")),
                info, wpi, accepted_posts).Replace("%_bbs_triplist%", GenerateTripList(info)));

            // For page "Foo" the prefix is "\0Foo:\0", so "\0Foo:\0a.png" matches and is listed as
            // "a.png". "\0Foobar:\0x" does not match, because the separator follows the name
            // directly.
            string attachPrefix = "\0" + wpi.WikiName + ":\0";
            ArrayList attachwpi = new ArrayList();
            foreach (WebPostInfo w in accepted_posts) {
                if (w.Data != null && w.FileName.StartsWith(attachPrefix)) {
                    attachwpi.Add(w);
                }
            }
            attachwpi.Sort(new WebPostInfoComparer());
            attachwpi.Reverse();

            foreach (WebPostInfo w in attachwpi) {
                sb.Append(TemplateFieldReplacer.ReplaceField(TemplateFieldReplacer.ReplaceWikiFields(loop, info, w, accepted_posts, true),
                    "%_wiki_attach_filename%", w.FileName.Substring(attachPrefix.Length)));
            }

            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(listpage.Substring(listpage.IndexOf("<!--END LOOP-->") + "<!--END LOOP-->".Length),
                    info, wpi, accepted_posts).Replace("%_bbs_triplist%", GenerateTripList(info)));

            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(footer, info, wpi, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).
                Replace("&time;", (DateTime.Now - time).TotalSeconds.ToString("0.00")));
            return sb.ToString();
        }

        /// <summary>
        /// Lists the attachments of every page, grouped under each page name. The template supplies
        /// a per-name head and tail around an inner attachment loop, all cut out by the BEGIN and
        /// END WIKINAME and ATTACH markers.
        /// </summary>
        private static string GenerateAttachFileList(WebHeaderInfo info, StringDictionary param) {
            StringBuilder sb = new StringBuilder();
            DateTime time = DateTime.Now;
            string header = ReadAttachFileListHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_header.html"));
            string footer = ReadAttachFileListHeader(HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_footer.html"));
            string listpage = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_attach_list.html");

            string wikinameLoopHead = TextUtility.GetMiddleRangeString(listpage, "<!--BEGIN WIKINAME LOOP-->", "<!--BEGIN ATTACH LOOP-->");
            string wikinameLoopTail = TextUtility.GetMiddleRangeString(listpage, "<!--END ATTACH LOOP-->", "<!--END WIKINAME LOOP-->");
            string attachLoop = TextUtility.GetMiddleRangeString(listpage, "<!--BEGIN ATTACH LOOP-->", "<!--END ATTACH LOOP-->");

            WebPostInfo[] accepted_posts = WebCacheReader.ReadAllPost(info.GUID);
            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(header, info, null, accepted_posts));
            sb.Append(TemplateFieldReplacer.ReplaceWikiFields(listpage.Substring(0, listpage.IndexOf("<!--BEGIN WIKINAME LOOP-->")),
                info, null, accepted_posts));
            ArrayList wikinames = new ArrayList();
            ArrayList wikinameandsplitter = new ArrayList();
            //wikiname
            foreach (WebPostInfo w in accepted_posts) {
                // The page name lies between the leading NUL and the first ":\0". For
                // "\0Foo:\0a.png", i is 4 and wn is "Foo". The check i > 0 drops files without a
                // separator. Names keep the order in which they are first found in accepted_posts.
                if (w.Data != null && w.FileName.StartsWith("\0")) {
                    int i = w.FileName.IndexOf(":\0");
                    if (i > 0) {
                        string wn = w.FileName.Substring(1, i - 1);
                        if (!wikinames.Contains(wn)) {
                            wikinames.Add(wn);
                            wikinameandsplitter.Add("\0" + wn + ":\0");
                        }
                    }
                }
            }
            {
                // Collects each attachment post once, stopping at the first matching prefix, then
                // orders them in the reverse of the comparer's order so every group lists in that
                // same order.
                ArrayList removedspecialpages = new ArrayList();
                foreach (WebPostInfo w in accepted_posts) {
                    foreach (string n in wikinameandsplitter) {
                        if (w.Data != null && w.FileName.StartsWith(n)) {
                            removedspecialpages.Add(w);
                            break;
                        }
                    }
                }
                removedspecialpages.Sort(new WebPostInfoComparer());
                removedspecialpages.Reverse();
                // wikinames and wikinameandsplitter are filled together, so index j gives a name
                // and its own prefix.
                for (int j = 0; j < wikinames.Count; j++) {
                    string pagename = (string)wikinames[j];
                    string split = (string)wikinameandsplitter[j];
                    sb.Append(TemplateFieldReplacer.ReplaceField(wikinameLoopHead, "%_wikiname%", pagename));
                    foreach (WebPostInfo w in removedspecialpages) {
                        if (w.FileName.StartsWith(split)) {
                            sb.Append(TemplateFieldReplacer.ReplaceField(TemplateFieldReplacer.ReplaceWikiFields(attachLoop, info, w, accepted_posts, true),
                                    "%_wiki_attach_filename%", w.FileName.Substring(split.Length)));
                        }
                    }
                    sb.Append(TemplateFieldReplacer.ReplaceField(wikinameLoopTail, "%_wikiname%", pagename));
                }
                sb.Append(TemplateFieldReplacer.ReplaceWikiFields(listpage.Substring(listpage.IndexOf("<!--END WIKINAME LOOP-->") + "<!--END WIKINAME LOOP-->".Length),
                    info, null, accepted_posts));
                //foot
                sb.Append(TemplateFieldReplacer.ReplaceWikiFields(footer, info, null, accepted_posts).Replace("&ver;", EngineVersion.WikiEngineVersion).
                    Replace("&time;", (DateTime.Now - time).TotalSeconds.ToString("0.00")));
                return sb.ToString();
            }
        }
        private static byte[] ReadAttachFile(WebHeaderInfo info, StringDictionary param, Guid id, out string mime, StringDictionary response) {
            DateTime lastModified = DateTime.MinValue;
            try {
                if (param.ContainsKey("_If-Modified-Since")) {
                    // An absent or unparsable header leaves DateTime.MinValue, which cannot match
                    // a real post time, so the full file is sent.
                    lastModified = DateTime.Parse(param["_If-Modified-Since"]);
                }
            } catch {
            }
            mime = "*/*";
            try {
                WebPostInfo[] postdata = WebCacheReader.ReadAllPostUsingGuid(info.GUID, new Guid[] { id });
                if (postdata != null && postdata.Length > 0) {
                    // Unsigned files are served as they are. Signed files are served only when the
                    // signature checks out, and otherwise an error page is returned instead of the
                    // data.
                    if (postdata[0].Trip == null || ((postdata[0].Trip != null) && postdata[0].IsEffectiveSignature())) {
                        DateTime d = postdata[0].Posted;
                        // The comparison ignores fractions of a second, because the HTTP date sent
                        // in Last-Modified has only whole seconds.
                        if (d.Date == lastModified.Date &&
                            d.Hour == lastModified.Hour &&
                            d.Minute == lastModified.Minute &&
                            d.Second == lastModified.Second) {
                            throw new HttpException(304, "Not Modified");
                        }
                        response.Add("Last-Modified", postdata[0].Posted.ToUniversalTime().ToString(@"ddd, dd MMM yyyy HH\:mm\:ss ", System.Globalization.DateTimeFormatInfo.InvariantInfo) + "GMT");
                        // NULs become slashes, so "\0Foo:\0a.png" is looked up as "/Foo:/a.png"
                        // and its extension decides the type.
                        mime = HttpServer.GetMimeType(postdata[0].FileName.Replace("\0", "/"));
                        return postdata[0].Data;
                    } else {
                        mime = "text/html";
                        return ErrorHtml.Generate("指定されたファイルのトリップが不正です。改ざんされているおそれがあります", null);
                    }
                } else {
                    return null;
                }

            } catch (HttpException) {
                throw;
            } catch {
                return null;
            }

        }

        #region テンプレートのコメント解釈

        /// <summary>
        /// Each Read*Header removes the whole sections that belong to other page kinds, then strips
        /// only the marker comments of its own kind and keeps their content. Example: "&lt;!--BEGIN
        /// EDITONLY--&gt;x&lt;!--END EDITONLY--&gt;" vanishes in ReadPageHeader but becomes "x" in
        /// ReadEditHeader. A new page kind needs its Remove call added to every other reader.
        /// </summary>
        private static string ReadHistoryHeader(string temp) {

            return RemoveCommentHeader(
                RemovePageOnlyHeader(
                RemoveEditOnlyHeader(
                RemoveListOnlyHeader(
                RemoveAttachOnlyHeader(
                RemoveAttachFileListOnlyHeader(temp))))), "HISTORYONLY");
        }
        private static string ReadListHeader(string temp) {
            return RemoveCommentHeader(
                RemoveHistoryOnlyHeader(
                RemoveEditOnlyHeader(
                RemovePageOnlyHeader(
                RemoveAttachOnlyHeader(
                RemoveAttachFileListOnlyHeader(temp))))), "LISTONLY");
        }

        private static string ReadEditHeader(string temp) {
            return RemoveCommentHeader(
                RemoveHistoryOnlyHeader(
                RemovePageOnlyHeader(
                RemoveListOnlyHeader(
                RemoveAttachOnlyHeader(
                RemoveAttachFileListOnlyHeader(temp))))), "EDITONLY");
        }
        private static string ReadPageHeader(string temp) {
            return RemoveCommentHeader(
                RemoveHistoryOnlyHeader(
                RemoveEditOnlyHeader(
                RemoveListOnlyHeader(
                RemoveAttachOnlyHeader(
                RemoveAttachFileListOnlyHeader(temp))))), "PAGEONLY");
        }
        private static string ReadAttachHeader(string temp) {
            return RemoveCommentHeader(
                RemoveHistoryOnlyHeader(
                RemoveEditOnlyHeader(
                RemoveListOnlyHeader(
                RemovePageOnlyHeader(
                RemoveAttachFileListOnlyHeader(temp))))), "ATTACHONLY");
        }
        private static string ReadAttachFileListHeader(string temp) {
            return RemoveCommentHeader(
                RemoveHistoryOnlyHeader(
                RemoveEditOnlyHeader(
                RemoveListOnlyHeader(
                RemovePageOnlyHeader(
                RemoveAttachOnlyHeader(temp))))), "ATTACHLISTONLY");
        }
        private static string RemoveEditOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "EDITONLY");
        }
        private static string RemoveHistoryOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "HISTORYONLY");
        }

        private static string RemoveListOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "LISTONLY");
        }
        private static string RemovePageOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "PAGEONLY");
        }
        private static string RemoveAttachOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "ATTACHONLY");
        }
        private static string RemoveAttachFileListOnlyHeader(string temp) {
            return RemoveOnlyHeader(temp, "ATTACHLISTONLY");
        }
        /// <summary>
        /// Removes only the marker comments, leaving the enclosed text in place.
        /// </summary>
        private static string RemoveCommentHeader(string temp, string id) {
            return temp.Replace("<!--BEGIN " + id + "-->", "").Replace("<!--END " + id + "-->", "");
        }
        /// <summary>
        /// Deletes every BEGIN/END section for id, including its content. Replace removes all
        /// identical copies of a section at once. The loop ends only when GetMiddleRangeString
        /// throws, and the catch swallows that so the remaining text is returned.
        /// </summary>
        private static string RemoveOnlyHeader(string temp, string id) {
            string btag = "<!--BEGIN " + id + "-->";
            string etag = "<!--END " + id + "-->";
            try {
                while (true) {
                    string middle = btag + TextUtility.GetMiddleRangeString(temp, btag, etag) + etag;
                    temp = temp.Replace(middle, "");
                }
            } catch {
            }
            return temp;
        }
        #endregion

        /// <summary>
        /// Gives the trip options with nothing preselected.
        /// </summary>
        private static string GenerateTripList(WebHeaderInfo info) {
            return GenerateTripList(info, "");
        }
        /// <summary>
        /// Extends the board's trip options with one for info.Trip, labeled as the freeze
        /// management key, when a manage key exists for it. That option is preselected when
        /// selected equals the decoded trip. The trip is HTML-encoded in both its value and its
        /// label.
        /// </summary>
        private static string GenerateTripList(WebHeaderInfo info, string selected) {
            string triplist = BBSGenerator.GenerateTripList(selected);
            if (KeyTools.ExistsManageKey(Encoding.ASCII.GetString(info.Trip))) {
                string t = TextUtility.XmlToTrip(Encoding.ASCII.GetString(info.Trip));
                triplist += "<option" + (selected == t ? " selected" : "") + " value=\"" + HttpUtility.HtmlEncode(t) + "\">" + HttpUtility.HtmlEncode(t) + "@凍結用管理鍵</option>";
            }
            return triplist;
        }
	}
}
