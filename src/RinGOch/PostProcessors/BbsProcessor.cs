/*
 * Handles form posts to board threads, and toggles of a thread's post list kept in WebBbsAbon,
 * returning rendered HTML as bytes. Process runs a confirm-then-post flow over one template. A
 * submission without check=passed renders the CHECK section for review. A resubmission carrying
 * check=passed either posts through Interface.PostToBbs when Interface.CanPost allows it, or
 * renders the REGULATION section. Invalid input renders the FAILURE section instead. Each outcome
 * fills placeholders and returns the HEADER, the chosen section and the FOOTER cut out with
 * TextUtility.GetMiddleRangeString. ProcessResAbon requires HttpServer.HasAuthority before
 * rewriting the list.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Drawing;
using System.Drawing.Imaging;
using RinGOch.HtmlGenerators;

namespace RinGOch.PostProcessors
{
    /// <summary>
    /// 掲示板への書き込み処理をするクラス
    /// </summary>
    public class BbsProcessor
    {
        /// <summary>
        /// 掲示板へのPOST処理を行います
        /// </summary>
        /// <param name="info">POST先のスレ情報</param>
        /// <param name="param">POSTパラメータ</param>
        /// <returns>処理後のページ情報</returns>
        public static byte[] Process(WebHeaderInfo info, StringDictionary param)
        {
            // The template is read once; each branch below replaces its placeholders and then cuts
            // out only the sections it needs.
            string template = HttpHtmlGenerator.ReadTemplateFile(@"template\bbs\post.html");
            bool failure = false;
            byte[] binary = null;

            // Only an empty name is replaced with the default; a missing (null) name is left as it
            // is.
            if (param["name"] == "")
            {
                param["name"] = "名無し";
            }

            // binaryの解析
            try
            {
                // The payload is taken from binary, or from binary64 when binary is absent. Any
                // decoding failure, including a null or malformed Base64 string, goes to the outer
                // catch. That catch only drops the attachment and does not mark the post as
                // failed.
                binary = Convert.FromBase64String((param["binary"] == null) ? param["binary64"] : param["binary"]);
                if (binary != null && binary.Length > 0)
                {
                    // 画像板の場合のバイナリチェック
                    if (info.Type == WebType.ImageBoard)
                    {
                        // On image boards the bytes must load as a Bitmap with positive width and
                        // height. A load error or a bad size marks the post as failed and drops
                        // the data. Other board types accept any non-empty bytes.
                        try
                        {
                            using (MemoryStream memoryStream = new MemoryStream(binary))
                            using (Bitmap bitmap = new Bitmap(memoryStream))
                            {
                                if (bitmap.Width <= 0 || bitmap.Height <= 0)
                                {
                                    throw new Exception();
                                }
                            }
                        }
                        catch
                        {
                            failure = true;
                            binary = null;
                        }
                    }
                }
                else
                {
                    // An empty decoded array is treated the same as having no attachment.
                    binary = null;
                }
            }
            catch
            {
                binary = null;
            }

            // 失敗処理
            if (param["message"].Length == 0 ||
                (binary != null && binary.Length > 1024 * 1024)
                )
            {
                // Reached when the message is empty or the decoded attachment is larger than 1024
                // * 1024 = 1,048,576 bytes. So a 1,048,577-byte file fails, while exactly
                // 1,048,576 bytes passes.
                failure = true;
            }

            if (failure == true)
            {
                // The message is HTML-encoded before the newline handling, so the inserted <BR>
                // tags stay unescaped. CRLF and lone CR are first turned into LF, so "a\r\nb"
                // becomes "a<BR>b" rather than getting two breaks.
                template = template.Replace("%NAME%", HttpUtility.HtmlEncode(param["name"])).
                    Replace("%TRIP%", HttpUtility.HtmlEncode(param["trip"])).
                    Replace("%BODYBR%", HttpUtility.HtmlEncode(param["message"]).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>")).
                    Replace("%BODY%", HttpUtility.HtmlEncode(param["message"])).
                    Replace("%STYLE%", HttpHtmlGenerator.ReadStyleSheet(@"template\bbs\")).
                    Replace("%CHECK%", "").Replace("%BINARY%", "").Replace("%RESULT%", "エラー");

                // Only the header, the FAILURE section and the footer are returned; every other
                // section of the template is discarded.
                string resultHeader = TextUtility.GetMiddleRangeString(template, "<!--BEGIN HEADER-->", "<!--END HEADER-->");
                string resultFooter = TextUtility.GetMiddleRangeString(template, "<!--BEGIN FOOTER-->", "<!--END FOOTER-->");
                string result = TextUtility.GetMiddleRangeString(template, "<!--BEGIN FAILURE-->", "<!--END FAILURE-->");

                return Encoding.UTF8.GetBytes(resultHeader + result + resultFooter);
            }

            // 投稿限制確認
            if (param.ContainsKey("check") && param["check"].ToLower() == "passed" && Interface.CanPost())
            {
                // Runs only for a resubmission carrying check=passed, and only when
                // Interface.CanPost allows posting.
                template = template.Replace("%NAME%", HttpUtility.HtmlEncode(param["name"])).
                    Replace("%TRIP%", HttpUtility.HtmlEncode(param["trip"])).
                    Replace("%BODYBR%", HttpUtility.HtmlEncode(param["message"]).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>")).
                    Replace("%BODY%", HttpUtility.HtmlEncode(param["message"])).
                    Replace("%STYLE%", HttpHtmlGenerator.ReadStyleSheet(@"template\bbs\")).
                    Replace("%CHECK%", "").
                    Replace("%BINARY%", "").
                    Replace("%FILENAME%", "").
                    Replace("%RESULT%", "投稿に成功しました");


                // ファイル名が分からないときはunknownにしとく
                string filenameString = "";
                // A filename is taken only when an attachment survived validation.
                // Path.GetFileName drops any directory part sent by the client, and an empty
                // result becomes "unknown".
                if (binary != null)
                {
                    filenameString = Path.GetFileName(param["filename"]);
                    if (string.IsNullOrEmpty(filenameString)) filenameString = "unknown";
                }

                // The thread's ReadCache is cleared right after posting. The returned post GUID
                // fills %SGUID%, which only this branch replaces.
                Guid sGuid = Interface.PostToBbs(info.GUID, param["name"], param["message"], param["trip"], binary, filenameString);
                ReadCache.Clear(info.GUID);
                template = template.Replace("%SGUID%", TextUtility.GuidToResID(sGuid));

                string resultHeader = TextUtility.GetMiddleRangeString(template, "<!--BEGIN HEADER-->", "<!--END HEADER-->");
                string resultFooter = TextUtility.GetMiddleRangeString(template, "<!--BEGIN FOOTER-->", "<!--END FOOTER-->");
                string result = TextUtility.GetMiddleRangeString(template, "<!--BEGIN SUCCESS-->", "<!--END SUCCESS-->");

                return Encoding.UTF8.GetBytes(resultHeader + result + resultFooter);
            }
            else if (param.ContainsKey("check") && param["check"].ToLower() == "passed")
            {
                // This branch handles a resubmission that passed confirmation but was refused by
                // CanPost. The form data is echoed back with %CHECK% set to Passed so the user can
                // resubmit, and the attachment is echoed from binary64.
                template = template.Replace("%NAME%", HttpUtility.HtmlEncode(param["name"])).
                    Replace("%TRIP%", HttpUtility.HtmlEncode(param["trip"])).
                    Replace("%BODYBR%", HttpUtility.HtmlEncode(param["message"]).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>")).
                    Replace("%BODY%", HttpUtility.HtmlEncode(param["message"])).
                    Replace("%STYLE%", HttpHtmlGenerator.ReadStyleSheet(@"template\bbs\")).
                    Replace("%CHECK%", "Passed").
                    Replace("%BINARY%", HttpUtility.HtmlEncode(param["binary64"])).
                    Replace("%FILENAME%", HttpUtility.HtmlEncode(param["filename"])).
                    Replace("%RESULT%", "連投制限中");

                string resultHeader = TextUtility.GetMiddleRangeString(template, "<!--BEGIN HEADER-->", "<!--END HEADER-->");
                string resultFooter = TextUtility.GetMiddleRangeString(template, "<!--BEGIN FOOTER-->", "<!--END FOOTER-->");
                string result = TextUtility.GetMiddleRangeString(template, "<!--BEGIN REGULATION-->", "<!--END REGULATION-->");

                return Encoding.UTF8.GetBytes(resultHeader + result + resultFooter);
            }

            // 内容確認
            template = template.Replace("%NAME%", HttpUtility.HtmlEncode(param["name"])).
                Replace("%TRIP%", HttpUtility.HtmlEncode(param["trip"])).
                Replace("%BODYBR%", HttpUtility.HtmlEncode(param["message"]).Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<BR>")).
                Replace("%BODY%", HttpUtility.HtmlEncode(param["message"])).
                Replace("%STYLE%", HttpHtmlGenerator.ReadStyleSheet(@"template\bbs\")).
                Replace("%CHECK%", "Passed").
                Replace("%BINARY%", HttpUtility.HtmlEncode(param["binary"])).
                Replace("%FILENAME%", HttpUtility.HtmlEncode(param["filename"])).
                Replace("%RESULT%", "内容の確認");

            // This is the first submission. The CHECK section shows the content with %CHECK%
            // already set to Passed and the attachment echoed from binary, so submitting that form
            // takes the confirmed path above.
            string resultH = TextUtility.GetMiddleRangeString(template, "<!--BEGIN HEADER-->", "<!--END HEADER-->");
            string resultF = TextUtility.GetMiddleRangeString(template, "<!--BEGIN FOOTER-->", "<!--END FOOTER-->");
            string resultR = TextUtility.GetMiddleRangeString(template, "<!--BEGIN CHECK-->", "<!--END CHECK-->");

            return Encoding.UTF8.GetBytes(resultH + resultR + resultF);
        }

        /// <summary>
        /// Toggles each comma-separated GUID from guids in the thread's list: GUIDs already present
        /// are removed and absent ones are added. Example: with a stored list of {A}, guids "A,B"
        /// gives {B}. A GUID listed twice toggles twice and cancels out. Entries that do not parse
        /// are skipped. Any other exception, such as a missing guids parameter, is rendered as its
        /// text in the page body.
        /// </summary>
        public static byte[] ProcessResAbon(WebHeaderInfo info, StringDictionary param)
        {
            if (HttpServer.HasAuthority(param))
            {
                string template = HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\basic.html");

                template = TemplateFieldReplacer.ReplaceField(template, "%TITLE%", "BBS管理マネージャ");

                try
                {
                    string[] guidList = param["guids"].Split(',');

                    System.Collections.ArrayList result = new System.Collections.ArrayList(WebBbsAbon.GetList(info.GUID));

                    foreach (string g in guidList)
                    {
                        try
                        {
                            Guid sGuid = new Guid(g);

                            if (result.Contains(sGuid))
                            {
                                result.Remove(sGuid);
                            }
                            else
                            {
                                result.Add(sGuid);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The whole list is written back, replacing the stored list for this thread.
                    WebBbsAbon.SetList(info.GUID, (Guid[])result.ToArray(typeof(Guid)));


                    template = TemplateFieldReplacer.ReplaceField(template, "%BODY%", "あぼ～んリストを処理しました");

                    return HttpServerSetting.HtmlEncoding.GetBytes(template);
                }
                catch (Exception e)
                {
                    template = TemplateFieldReplacer.ReplaceField(template, "%BODY%", e.ToString());

                    return HttpServerSetting.HtmlEncoding.GetBytes(template);
                }
            }
            else
            {
                // Callers without authority get the shared unauthorized exception instead of a
                // page.
                throw HttpException.UnauthorizedException;
            }
        }
    }
}
