/*
 * Creates a new board page for an authorised request that also passes Interface.CanCreatePageB and
 * carries a certification key accepted by Interface.IsEffectiveCertificationKey. The type
 * parameter selects the board type, and Interface.CreatePage builds the page. The new page's
 * header is then read back to fill the created.html gateway template. Refused requests and bad
 * input get unauthorized.html encoded as UTF-8.
 */
using System;
using System.Collections.Specialized;
using System.Text;

using RinGOch.HtmlGenerators;

namespace RinGOch.PostProcessors
{
    /// <summary>
    /// ページ作成の処理をするクラス
    /// </summary>
    public class PageCreateProcessor
    {
        /// <summary>
        /// 新規ページ作成処理
        /// </summary>
        /// <param name="param">投稿</param>
        /// <returns>処理後の情報</returns>
        public static byte[] Process(StringDictionary param)
        {
            if (!HttpServer.HasAuthority(param))
            {
                throw HttpException.UnauthorizedException;
            }

            if (Interface.CanCreatePageB() && Interface.IsEffectiveCertificationKey(param["certi"]))
            {
                // A missing or unknown type value matches no case, so the text-only default is
                // kept.
                WebType type = WebType.TextOnlyBoard;

                switch (param["type"])
                {
                    case "text":
                        type = WebType.TextOnlyBoard;
                        break;

                    case "image":
                        type = WebType.ImageBoard;
                        break;

                    case "file":
                        type = WebType.FileBoard;
                        break;

                    case "wiki":
                        type = WebType.Wiki;
                        break;

                    case "blog":
                        type = WebType.Blog;
                        break;
                }

                // タイトルが正しく入力されているか調べるとこ
                if (param["title"] != null && param["title"].Length > 4 && (Array.IndexOf(WebCategories.Categories, param["category"]) >= 0))
                {
                    // Reached only when the title is longer than four characters, so "abcde" is
                    // the shortest accepted title, and the category is one of
                    // WebCategories.Categories.
                    Guid guid;
                    Interface.CreatePage(param["title"], param["category"], (int)type, param["certi"], out guid);
                    // The header is read back using the GUID returned by CreatePage, so the result
                    // page shows the values as stored.
                    WebHeaderInfo info = WebCacheReader.ReadHeader(guid);

                    return HttpServerSetting.HtmlEncoding.GetBytes(
                        TemplateFieldReplacer.ReplaceGatewayFields(
                            HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\created.html"), info, "", 0)
                        );
                }
                else
                {
                    return Encoding.UTF8.GetBytes(
                        HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\unauthorized.html")
                        );
                }
            }
            else
            {
                return Encoding.UTF8.GetBytes(
                        HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\unauthorized.html")
                        );
            }
        }
    }
}
