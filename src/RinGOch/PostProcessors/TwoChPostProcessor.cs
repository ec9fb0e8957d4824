/*
 * Accepts a post whose thread GUID comes in key, the poster's name in from and the text in
 * message. It posts through Interface.PostToBbs with no trip and no attachment. The reply is a
 * short Shift-JIS text meaning success, throttled by Interface.CanPost, or error.
 */
using System;
using System.Collections.Specialized;
using System.Text;

using RinGOch.HtmlGenerators;

namespace RinGOch.PostProcessors
{
    public class TwoChPostProcessor
    {
        public static byte[] Process(StringDictionary param)
        {
            Encoding encoding = Encoding.GetEncoding("shift-jis");

            // Only an empty from gets the default name; a null value is passed on unchanged.
            if (param["from"] == "")
            {
                param["from"] = "名無し";
            }

            try
            {
                if (Interface.CanPost())
                {
                    Guid guid = new Guid(param["key"]);

                    WebHeaderInfo info = WebCacheReader.ReadHeader(guid);
                    // An unparseable key and an unknown thread both end in the catch below and
                    // return the error text.
                    if (info == null)
                        throw new Exception();

                    Interface.PostToBbs(info.GUID, param["from"], param["message"], "", null, "");
                    ReadCache.Clear(info.GUID);

                    return encoding.GetBytes("投稿成功");
                }
                else
                {
                    return encoding.GetBytes("連投制限中");
                }
            }
            catch
            {
                return encoding.GetBytes("エラー");
            }
        }
    }
}
