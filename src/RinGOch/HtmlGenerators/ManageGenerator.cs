/*
 * Builds the page-management screens and returns them as HTML bytes in the server's encoding.
 * Generate checks authority, parses the "id" parameter as a Guid, reads that page's cached header
 * and routes by page type. Boards get a post list, blogs are redirected, and wikis get an index or
 * a per-page list depending on the empty-key parameter. Anything else, including a bad id, falls
 * back to a chooser listing pages from Interface.GetManagePages. Every page is cut from templates
 * under template\manage at marker comments, with placeholders filled through
 * TemplateFieldReplacer.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Specialized;

namespace RinGOch.HtmlGenerators
{
    /// <summary>
    /// WEBサイトの、ページ管理画面の出力
    /// </summary>
    public class ManageGenerator
    {

        #region Main

        /// <summary>
        /// WEBサイトの、ページ管理画面の出力
        /// 入力値はStringDictionaryオブジェクトのみ
        /// </summary>
        /// <param name="param"></param>
        public static byte[] Generate(StringDictionary param)
        {
            // 管理権限がなければ、何も返さない
            if (!HttpServer.HasAuthority(param))
            {
                // This is thrown before the try, so it reaches the caller even though later
                // failures are turned into pages.
                throw HttpException.UnauthorizedException;
            }

            byte[] ret = null;
            try
            {
                // A missing or malformed id throws here, and the general catch below turns that
                // into the chooser page rather than an error.
                System.Guid guid = new System.Guid(param["id"]);
                WebHeaderInfo info = WebCacheReader.ReadHeader(guid);
                if (info != null)
                {
                    // Rendering errors for boards and wikis become error pages inside their own
                    // cases, so they never reach the outer fallback.
                    switch (info.Type)
                    {
                        case WebType.TextOnlyBoard:
                        case WebType.ImageBoard:
                        case WebType.FileBoard:
                            try
                            {
                                ret = GenerateBbsManagePage(info, param);
                            }
                            catch (Exception e)
                            {
                                ret = ErrorHtml.Generate("BBS管理ページのHTMLを生成中に例外が発生しました", e);
                            }
                            break;
                        case WebType.Blog:
                            // The redirect is thrown as an HttpException, which the catch below
                            // rethrows, so the caller receives the 302 status and its Location
                            // header.
                            throw new HttpException(302, "Found", new string[] { "Location", "blogmgr.p2p?page=0&id=" + guid.ToString() });
                        case WebType.Wiki:
                            try
                            {
                                // The empty-key entry selects the wiki view by prefix, and a value
                                // matching neither prefix gets the chooser. If the entry is
                                // missing, the call throws inside this try and yields the wiki
                                // error page.
                                if (param[""].StartsWith("manage_wiki.p2p"))
                                {
                                    ret = WikiManagerList(info, param);
                                }
                                else if (param[""].StartsWith("manage.p2p"))
                                {
                                    ret = WikiManagerIndex(info, param);
                                }
                                else
                                {
                                    ret = GenerateChoicePage();
                                }
                            }
                            catch (Exception e)
                            {
                                ret = ErrorHtml.Generate("Wiki管理ページのHTMLを生成中に例外が発生しました", e);
                            }
                            break;
                        default:
                            ret = GenerateChoicePage();
                            break;
                    }
                }
                else
                {
                    // A Guid that parses but has no cached header gets an error page, not the
                    // chooser.
                    ret = ErrorHtml.Generate("指定されたページのキャッシュを読み取れません。\r\nページ管理を行うにはキャッシュを保持している必要があります", null);
                }
            }
            catch (HttpException)
            {
                // Lets unauthorized and redirect exceptions pass through before the general catch
                // could absorb them.
                throw;
            }
            catch (Exception)
            {
                ret = GenerateChoicePage();
            }

            return ret;
        }

        /// <summary>
        /// 管理対象となるキャッシュを選択するページのHTMLを生成する
        /// </summary>
        private static byte[] GenerateChoicePage()
        {
            // The template needs both PROGRAMMABLE markers. Text before the first and after the
            // second is copied verbatim, and a missing marker makes Substring throw.
            string html = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\manage.html");
            StringBuilder ret = new StringBuilder();
            Guid[] guids = Interface.GetManagePages();

            // プログラム的変更可能な部分を生成
            ret.Append(html.Substring(0, html.IndexOf("<!--BEGIN PROGRAMMABLE-->")));
            // Each managed Guid renders one copy of the LOOP section, and Guids whose header
            // cannot be read are skipped silently, so the section can come out empty. With no
            // Guids at all, the NO MANAGEMENT section is shown instead.
            if (guids.Length > 0)
            {
                string template = TextUtility.GetMiddleRangeString(html, "<!--BEGIN LOOP-->", "<!--END LOOP-->");
                foreach (Guid guid in guids)
                {
                    WebHeaderInfo info = WebCacheReader.ReadHeader(guid);
                    if (info != null)
                    {
                        ret.Append(TemplateFieldReplacer.ReplaceCommonHeaderFields(template, info));
                    }
                }
            }
            else
            {
                ret.Append(TextUtility.GetMiddleRangeString(html, "<!--BEGIN NO MANAGEMENT-->", "<!--END NO MANAGEMENT-->"));
            }
            ret.Append(html.Substring(html.IndexOf("<!--END PROGRAMMABLE-->") + "<!--END PROGRAMMABLE-->".Length));

            return HttpServerSetting.HtmlEncoding.GetBytes(ret.ToString());
        }

        private static byte[] GenerateBbsManagePage(WebHeaderInfo info, StringDictionary param)
        {
            StringBuilder ret = new StringBuilder();
            string header = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\bbs_header.html");
            string res = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\bbs_res.html");
            string textTemplate = TextUtility.GetMiddleRangeString(res, "<!--BEGIN TEXT-->", "<!--END TEXT-->");
            string imageTemplate = TextUtility.GetMiddleRangeString(res, "<!--BEGIN IMAGE-->", "<!--END IMAGE-->");
            string fileTemplate = TextUtility.GetMiddleRangeString(res, "<!--BEGIN FILE-->", "<!--END FILE-->");
            string footer = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\bbs_footer.html");

            // Re-reads the header from the cache by GUID instead of relying on the object passed
            // in, and returns a fixed message if it is gone.
            info = WebCacheReader.ReadHeader(info.GUID);
            if (info == null)
            {
                return HttpServerSetting.HtmlEncoding.GetBytes("<html><head><meta http-equiv=\"Content-Type\" content=\"text/html;charset=UTF-8\"></head><body>キャッシュが見つかりません。BBSを管理するには手元にキャッシュがある必要があります</body></html>");
            }

            // ヘッダを生成
            header = header.Replace("%_category_selected_list%", TemplateFieldReplacer.GenerateCategoryList(info.Category));
            // The category list is substituted first. Header and footer are then filled with no
            // post and empty defaults.
            header = TemplateFieldReplacer.ReplaceBbsFields(header, info, null, false, "", 0, "", "");
            footer = TemplateFieldReplacer.ReplaceBbsFields(footer, info, null, false, "", 0, "", "");
            ret.Append(header);

            // 書き込みを生成
            WebPostInfo[] infos = WebCacheReader.ReadAllPost(info.GUID);
            // Posts are numbered from 1 because count is incremented before use.
            int count = 0;
            foreach (WebPostInfo postInfo in infos)
            {
                // ChoicePostTemplate receives the same text, image and file templates for both of
                // its template sets, so whichever set it picks, the same three blocks apply. The
                // true flag and the thumbnail URL go to ReplaceBbsFields for the post fields.
                ret.Append(TemplateFieldReplacer.ReplaceBbsFields(
                    BBSGenerator.ChoicePostTemplate(postInfo, false, textTemplate, imageTemplate, fileTemplate, textTemplate, imageTemplate, fileTemplate),
                    info, postInfo, true, BBSGenerator.GetThumbnailUrl(info, postInfo), ++count, "", ""));
            }

            // フッタを生成
            ret.Append(footer);

            return HttpServerSetting.HtmlEncoding.GetBytes(ret.ToString());
        }

        #endregion

        #region WIKI

        /// <summary>
        /// WIKI管理画面のトップページを表示する
        /// </summary>
        /// <param name="info"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static byte[] WikiManagerIndex(WebHeaderInfo info, StringDictionary param)
        {
            // Only %GUID% is filled; the rest of the template is returned as is.
            string body = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\wiki_index.html");

            // bodyを生成
            body = body.Replace("%GUID%", info.GUID.ToString());
            return HttpServerSetting.HtmlEncoding.GetBytes(body);
        }
        
        /// <summary>
        /// 管理対象WIKIページ(GUID)に属するキャッシュデータ一覧を表示する。
        /// </summary>
        /// <param name="info"></param>
        /// <param name="param"></param>
        /// <returns></returns>
        public static byte[] WikiManagerList(WebHeaderInfo info, StringDictionary param)
        {
            StringBuilder ret = new StringBuilder();
            string html = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\wiki_list.html");
            // PAGE LOOP is repeated once per wiki page name, and it contains an inner LOOP
            // repeated once per cached post of that page.
            string loop = TextUtility.GetMiddleRangeString(html, "<!--BEGIN PAGE LOOP-->", "<!--END PAGE LOOP-->");
            string header = html.Substring(0, html.IndexOf("<!--BEGIN PAGE LOOP-->"));
            // The header gets the common header fields and the category list.
            header = TemplateFieldReplacer.ReplaceCommonHeaderFields(header, info).Replace("%_category_selected_list%", TemplateFieldReplacer.GenerateCategoryList(info.Category));
            ret.Append(header);

            // GUIDに属する全キャッシュを読み出し、WIKIページ名で重複を除いた一覧を生成する。
            WebPostInfo[] infos = WebCacheReader.ReadAllPost(info.GUID);
            // Sorting with WebPostInfoComparer and then reversing puts posts in the comparer's
            // reverse order. The first appearance in that order fixes the order of page names.
            Array.Sort(infos, new WebPostInfoComparer());
            Array.Reverse(infos);
            ArrayList pageNames = new ArrayList(); 
            foreach (WebPostInfo postInfo in infos)
            {
                // Posts with a null FileName are left out of every listing. ArrayList.Contains
                // keeps each name once.
                if ((postInfo.FileName != null) && (!pageNames.Contains(postInfo.FileName)))
                    pageNames.Add(postInfo.FileName);
            }

            foreach (string wikiName in pageNames)
            {
                string postLoop = TextUtility.GetMiddleRangeString(loop, "<!--BEGIN LOOP-->", "<!--END LOOP-->");
                StringBuilder pageHtml = new StringBuilder();
                pageHtml.Append(loop.Substring(0, loop.IndexOf("<!--BEGIN LOOP-->")));
                // Every post is scanned for every page name, so the work grows with names times
                // posts.
                foreach (WebPostInfo postInfo in infos)
                {
                    if (wikiName.Equals(postInfo.FileName))
                    {
                        pageHtml.Append(TemplateFieldReplacer.ReplaceCommonPostFields(TemplateFieldReplacer.ReplaceCommonHeaderFields(postLoop, info), postInfo));
                    }
                }
                // The placeholders are replaced after the rows are appended, so they fill the
                // prefix and every row. An empty name is shown as "FrontPage", but its URL-encoded
                // form stays empty.
                pageHtml = pageHtml.Replace("%WIKINAME%", HttpUtility.HtmlEncode(wikiName == "" ? "FrontPage" : wikiName)).Replace("%ENC_WIKINAME%", HttpUtility.UrlEncode(wikiName));
                // The part after END LOOP is appended after that replacement, so placeholders in
                // it are left unfilled.
                pageHtml.Append(loop.Substring(loop.IndexOf("<!--END LOOP-->") + "<!--END LOOP-->".Length));
                ret.Append(pageHtml.ToString());
            }

            ret.Append(html.Substring(html.IndexOf("<!--END PAGE LOOP-->") + "<!--END PAGE LOOP-->".Length));

            return HttpServerSetting.HtmlEncoding.GetBytes(ret.ToString());
        }

        #endregion
        
    }
}
