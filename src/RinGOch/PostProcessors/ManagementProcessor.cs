/*
 * Handles authorised management actions on stored pages: editing a page's title, category and
 * deleted posts, dropping a page's cache, and adding to or reloading the ignore list. Each method
 * checks HttpServer.HasAuthority first and throws the unauthorized HttpException when it fails.
 * The work is passed to Interface.ManagePage and Interface.IgnorePage, with WebPageManager holding
 * the ignore list. Results are rendered into manage_result.html or basic.html and encoded with
 * HttpServerSetting.HtmlEncoding. ProcessDelete and ProcessIgnore rethrow HttpException so it
 * reaches the server, and turn any other exception into an error page from ErrorHtml.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Web;

using RinGOch.HtmlGenerators;

namespace RinGOch.PostProcessors
{
    /// <summary>
    /// 管理画面の処理をするクラス
    /// </summary>
    public class ManagementProcessor
    {
        /// <summary>
        /// 詳細ページ処理
        /// </summary>
        /// <param name="param">投稿</param>
        /// <returns>処理後の情報</returns>
        public static byte[] Process(StringDictionary param)
        {
            if (HttpServer.HasAuthority(param))
            {
                ArrayList deleteGuidList = new ArrayList();
                Guid pageGuid;
                string pageTitle;
                string pageCategory;


                try
                {
                    // A malformed id, or an id with no stored header, returns the plain text "Not
                    // Found PageGuid" instead of a page.
                    pageGuid = new Guid(param["id"]);

                    WebHeaderInfo info = WebCacheReader.ReadHeader(pageGuid);

                    if (info == null)
                    {
                        throw new Exception();
                    }

                    pageTitle = param["title"];
                    pageCategory = param["category"];
                }
                catch
                {
                    return HttpServerSetting.HtmlEncoding.GetBytes("Not Found PageGuid");
                }


                // Posts are marked for deletion by fields whose key is "-" followed by the post
                // GUID and whose value is delete, for example "-<guid>=delete". Keys whose
                // remainder does not parse as a GUID are skipped.
                foreach (DictionaryEntry t in param)
                {
                    if (t.Key.ToString().StartsWith("-"))
                    {
                        if (t.Value.ToString().Equals("delete"))
                        {
                            try
                            {
                                deleteGuidList.Add(new Guid(((string)t.Key).Substring(1)));
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // ManagePage returns an empty string on success and an error message otherwise;
                // that result selects the template section below.
                string error = Interface.ManagePage(pageGuid, pageTitle, pageCategory, (Guid[])deleteGuidList.ToArray(typeof(Guid)));

                string template = HttpHtmlGenerator.ReadTemplateFile(@"template\manage\manage_result.html");
                // On success the FAILURE block is removed from the template. On failure the
                // SUCCESS block is removed and the error text goes into %RESULT%. The rest of the
                // template is kept in both cases.
                if (error == "")
                {
                    return HttpServerSetting.HtmlEncoding.GetBytes(
                        template.Replace(TextUtility.GetMiddleRangeString(template, "<!--BEGIN FAILURE-->", "<!--END FAILURE-->"), "")
                        );
                }
                else
                {
                    return HttpServerSetting.HtmlEncoding.GetBytes(
                    template.Replace(TextUtility.GetMiddleRangeString(template, "<!--BEGIN SUCCESS-->", "<!--END SUCCESS-->"), "").Replace("%RESULT%", error)
                    );
                }
            }
            else
            {
                throw HttpException.UnauthorizedException;
            }
        }

        /// <summary>
        /// 削除処理
        /// </summary>
        /// <param name="param">投稿</param>
        /// <returns>処理後の情報</returns>
        public static byte[] ProcessDelete(StringDictionary param)
        {
            try
            {
                if (HttpServer.HasAuthority(param))
                {
                    Guid guid = new Guid(param["guid"]);

                    // IgnorePage takes a numeric mode as its second argument. This method passes
                    // 2, while ProcessIgnore passes 0 when adding entries and 3 with Guid.Empty
                    // when reloading.
                    Interface.IgnorePage(guid, 2);
                    string template = HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\basic.html");

                    template = TemplateFieldReplacer.ReplaceField(template, "%TITLE%", "管理マネージャ");

                    template = TemplateFieldReplacer.ReplaceField(template, "%BODY%",
                        "タイトル：" + HttpUtility.HtmlEncode(param["title"]) + "<br>GUID：" + guid.ToString() + "<br>のキャッシュを削除しました。"
                        );

                    return HttpServerSetting.HtmlEncoding.GetBytes(template);
                }
                else
                {
                    throw HttpException.UnauthorizedException;
                }
            }
            catch (HttpException)
            {
                // Rethrown so that the unauthorized exception is not turned into an error page by
                // the general catch below.
                throw;
            }
            catch (Exception e)
            {
                return ErrorHtml.Generate("スレを無視リストに追加しようとしたところ例外が発生しました", e);
            }
        }

        /// <summary>
        /// スレ無視リストを処理する
        /// </summary>
        /// <param name="param">投稿</param>
        /// <returns>処理後の情報</returns>
        public static byte[] ProcessIgnore(StringDictionary param)
        {
            try
            {
                if (HttpServer.HasAuthority(param))
                {
                    string result = "";
                    // Three request forms are checked in this order: action=reload, a guids/titles
                    // pair, and a single guid. Anything else throws and renders the error page.
                    if (param.ContainsKey("action") && param["action"] == "reload")
                    {
                        // Reloading calls IgnorePage with Guid.Empty before
                        // WebPageManager.ApplyIgnore.
                        Interface.IgnorePage(Guid.Empty, 3);
                        WebPageManager.ApplyIgnore();
                        result = "無視リストを再読み込みしました";
                    }
                    else if (param.ContainsKey("guids") && param.ContainsKey("titles"))
                    {
                        string[] guids = param["guids"].Split(',');
                        // GUIDs are separated by commas, while titles are separated by "<>", which
                        // is turned into NUL before splitting. Example: guids "g1,g2" with titles
                        // "A<>B" pairs g1 with A and g2 with B. If the two counts differ, the
                        // method throws before anything is added.
                        string[] titles = param["titles"].Replace("<>", "\0").Split('\0');

                        string msg = "";
                        if (guids.Length == titles.Length)
                        {
                            for (int i = 0; i < guids.Length; i++)
                            {
                                // A GUID that fails to parse throws midway through the loop.
                                // Entries before it stay added, but the page shows only the error.
                                Guid guid = new Guid(guids[i]);

                                WebPageManager.AppendIgnore(guid, titles[i]);
                                Interface.IgnorePage(guid, 0);

                                // Title and GUID are HTML-encoded together, and the <br> is
                                // appended after encoding so it stays a tag.
                                msg += HttpUtility.HtmlEncode(titles[i] + " [" + guids[i] + "]") + "<br>";
                            }
                            result = msg + "<br>を無視リストに追加しました。";
                        }
                        else
                        {
                            throw new Exception("タイトルとGUIDの数が合いません");
                        }
                    }
                    else if (param.ContainsKey("guid"))
                    {
                        Guid guid = new Guid(param["guid"]);

                        WebPageManager.AppendIgnore(guid, param["title"]);
                        Interface.IgnorePage(guid, 0);

                        result = HttpUtility.HtmlEncode(param["title"] + " [" + guid.ToString() + "]") + "<br>を無視リストに追加しました。";
                    }
                    else
                    {
                        throw new Exception("対応していないパラメータです");
                    }

                    string template = HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\basic.html");
                    template = TemplateFieldReplacer.ReplaceField(template, "%TITLE%", "管理マネージャ");
                    template = TemplateFieldReplacer.ReplaceField(template, "%BODY%", result);

                    return HttpServerSetting.HtmlEncoding.GetBytes(template);
                }
                else
                {
                    throw HttpException.UnauthorizedException;
                }
            }
            catch (HttpException)
            {
                throw;
            }
            catch (Exception e)
            {
                return ErrorHtml.Generate("スレを無視リストに追加しようとしたところ例外が発生しました", e);
            }
        }
    }
}
