/*
 * Routes wiki POST requests to one of three handlers, and stores each change as a board post
 * through Interface.PostToBbs, clearing ReadCache for the thread afterwards. The _filename field
 * selects an attachment upload; otherwise a name field means a page edit and an id field means a
 * comment. When none of these applies, Process returns null. The type of post is carried in the
 * last PostToBbs argument: NUL, page name, ":", NUL, file name for an attachment; the page name
 * for an edit; NUL plus the target id for a comment. Except for the edit preview, every handler
 * ends by throwing a 302 HttpException pointing at the matching page.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Text;
using System.Text.RegularExpressions;
using RinGOch.HtmlGenerators;

namespace RinGOch.PostProcessors
{
    /// <summary>
    /// WIKIへの書き込み処理をするクラス
    /// </summary>
    public class WikiProcessor
    {
        /// <summary>
        /// WIKIへのPOST処理を行います
        /// </summary>
        /// <param name="info">スレ情報</param>
        /// <param name="param">POSTパラメータ</param>
        /// <returns>処理後のページ情報</returns>
        public static byte[] Process(WebHeaderInfo info, StringDictionary param)
        {
            // _filename is lower-cased before the check, so attach.p2p matches in any letter case.
            if (param["_filename"].ToLower().StartsWith("attach.p2p"))
            {
                return AttachProcess(info, param);
            }
            else if (param["name"] != null) // ページ本線追記
            {
                return PageProcess(info, param);
            }
            else if (param["id"] != null) // ページコメント追記(新規投稿)
            {
                return CommentProcess(info, param);
            }

            return null;
        }

        /// <summary>
        /// 添付ファイル用処理をします。
        /// </summary>
        /// <param name="info">対象のスレ情報</param>
        /// <param name="param">POSTパラメータ</param>
        /// <returns>処理後のページ情報</returns>
        private static byte[] AttachProcess(WebHeaderInfo info, StringDictionary param)
        {
            // まずはWikiページ名を取得する
            string pageName = param["name"];
            // A missing or empty page name falls back to FrontPage, which is also the page used in
            // the redirect below.
            if (pageName == null || pageName == "") pageName = "FrontPage";

            try
            {
                string filenameString = "";
                // Path.GetFileName drops any directory part sent by the client, and an empty
                // result becomes "unknown".
                filenameString = Path.GetFileName(param["filename"]);
                if (filenameString == null || filenameString == "") { filenameString = "unknown"; }

                // バイナリを作る
                byte[] binary = Convert.FromBase64String(param["binary"]);

                // 嘘バイナリを弾きます
                if (binary == null || binary.Length == 0) { throw new Exception(); }

                // 書き込ませる。だめだったらException
                System.Guid result = Interface.PostToBbs(info.GUID, param["sender"], "", param["trip"], binary, "\0" + pageName + ":\0" + filenameString);

                // キャッシュ消しておく
                ReadCache.Clear(info.GUID);

                // Decoding or posting failures are only written to the console; the redirect to
                // the attachment page below happens either way.
                Console.WriteLine(result);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            throw new HttpException(302, "Found", "Location", "attach.p2p?name=" + HttpUtility.UrlEncode(pageName));
        }
        /// <summary>
        /// 新規ページ用処理をします。
        /// </summary>
        /// <param name="info">対象のスレ情報</param>
        /// <param name="param">POSTパラメータ</param>
        /// <returns>処理後のページ情報</returns>
        private static byte[] PageProcess(WebHeaderInfo info, StringDictionary param)
        {
            // Without the write field the request is a preview, and nothing is stored.
            if (param["write"] != null)
            {
                string body = param["body"];

                string tempfilename = "";
                // When the submitted trip equals the thread's own trip, KeyTools.CopyTempTrip
                // creates a temporary file. That file is deleted after the post, and any failure
                // of the delete is ignored.
                if (param["trip"].Equals(TextUtility.XmlToTrip(System.Text.Encoding.ASCII.GetString(info.Trip))))
                {
                    tempfilename = KeyTools.CopyTempTrip(System.Text.Encoding.ASCII.GetString(info.Trip), info);
                }
                // 書き込ませる
                Interface.PostToBbs(info.GUID, param["editor"], body, param["trip"], null, param["name"]);

                // キャッシュ消しておく
                ReadCache.Clear(info.GUID);

                try
                {
                    if (tempfilename != "")
                    {
                        File.Delete(tempfilename);
                    }
                }
                catch
                {
                }

                 throw new HttpException(302, "Found", "Location", "wiki.p2p?name=" + HttpUtility.UrlEncode(param["name"]));
            }

            // プレビュー画面を返してます
            return HttpServerSetting.HtmlEncoding.GetBytes(
                WikiGenerator.GenerateWikiPreviewPage(info, param));
        }

        /// <summary>
        /// コメントを追記するのに使います。
        /// </summary>
        /// <param name="info">追記先のスレ</param>
        /// <param name="param">パラメータを入れておいた StringDictionary</param>
        /// <returns>処理後の byte[]</returns>
        private static byte[] CommentProcess(WebHeaderInfo info, StringDictionary param)
        {
            // The leading NUL marks this post as a comment attached to the given id.
            string commentId = "\0" + param["id"]; // コメント先
            // A missing comment or sender becomes an empty string, and they are then cut to at
            // most 1500 and 20 characters.
            string body = (param["comment"] == null) ? "" : param["comment"];  // コメント本文
            string sender = (param["sender"] == null) ? "" : param["sender"];  // POST者

            // 文字数制限
            if (body.Length > 1500)
                body = body.Substring(0, 1500);
            if (sender.Length > 20)
                sender = sender.Substring(0, 20);

            string generatedShortID;

            // 短いIDを生成
            {
                Guid guid = System.Guid.NewGuid();
                // The short ID takes the Base64 text of the 16 GUID bytes, which is 24 characters
                // ending in "==". It removes every '/' and '=' ('#' never occurs in Base64) and
                // keeps the first 6 characters of what is left.
                generatedShortID = Regex.Replace(Convert.ToBase64String(guid.ToByteArray()), @"(/|\=|#)", "").Substring(0, 6);
            }

            // Every &short-id; token in the body is replaced with the same generated ID.
            body = body.Replace("&short-id;", generatedShortID);

            //書き込ませる
            Interface.PostToBbs(info.GUID, sender, body, null, null, commentId);

            //キャッシュを消す
            ReadCache.Clear(info.GUID);

            //リダイレクト
            throw new HttpException(302, "Found", "Location", "wiki.p2p?name=" + HttpUtility.UrlEncode(param["wikiname"]));
        }
    }
}
