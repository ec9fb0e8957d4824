/*
 * Posts a chat message when a non-empty one is present, and then answers with a 302 redirect back
 * to the room, thrown as an HttpException. The room name is URL-encoded as Shift-JIS, while count,
 * type and sort are appended without encoding and only when they are supplied.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;

namespace RinGOch.PostProcessors
{
    public class ChatProcessor
    {
        public static byte[] Process(StringDictionary param)
        {
            if (param["message"] != null && param["message"] != "")
            {
                Interface.ChatPostMessage(param["room"], param["message"], param["icon"], IPAddress.Parse(param["_ip"]));
            }

            int code = 302;
            string message = "Found";
            string[] headers = new string[]{
                "Location",
                "chat.p2p?room=" + HttpUtility.UrlEncode(param["room"], Encoding.GetEncoding("shift-jis")) + ((param["count"] == null) ? "" : "&count=" + param["count"]) + ((param["type"] == null) ? "" : "&type=" + param["type"]) + ((param["sort"] == null) ? "" : "&sort=" + param["sort"])
            };

            throw new HttpException(code, message, headers);
        }

    }
}
