/*
 * Serialises board data into hand-built XML strings, one for the list of all threads and one for a
 * single thread with its posts. Both methods write lines into a StringWriter backed by a
 * StringBuilder, escape text fields with HttpUtility.HtmlEncode, and return the builder's text
 * once the writer is closed. GenerateThreadListXML walks every header from Interface.GetWebHeaders
 * and adds a derived read state to each one. GenerateBbsXML reads all cached posts of one thread
 * from WebCacheReader and writes them after an info block for that thread. No XML declaration is
 * written, so the output starts directly at the root element.
 */
using System.IO;
using System.Text;
using System.Web;

namespace RinGOch.HtmlGenerators
{
    /// <summary>
    /// Xml を生成するクラス
    /// </summary>
    public class XmlGenerator
    {
        /// <summary>
        /// スレッドリスト Xml を生成し返す
        /// </summary>
        /// <returns>反映された Xml</returns>
        public static string GenerateThreadListXML()
        {
            StringBuilder builder = new StringBuilder();
            StringWriter writer = new StringWriter(builder);
            // GetWebHeaders returns object[], and the foreach below casts each element to
            // WebHeaderInfo, so an element of any other type throws InvalidCastException.
            object[] infos = Interface.GetWebHeaders();
            writer.WriteLine("<threads>");
            foreach (WebHeaderInfo info in infos)
            {
                // The state is chosen in this order: a cached thread is "updated" when its update
                // flag is set and "read" otherwise; an uncached thread is "updated-nonread" when
                // updated within the last hour and "nonread" otherwise. Example: an uncached
                // thread last updated 30 minutes ago gives TotalHours 0.5, which is <= 1, so it
                // becomes "updated-nonread".
                string state = "";
                if (WebCacheReader.IsCached(info.GUID))
                {
                    if (WebPageUpdateFlag.GetFlag(info.GUID, false))
                    {
                        state = "updated";
                    }
                    else
                    {
                        state = "read";
                    }
                }
                else if (System.DateTime.Now.Subtract(info.Update).TotalHours <= 1)
                {
                    state = "updated-nonread";
                }
                else
                {
                    state = "nonread";
                }
                writer.WriteLine("<thread>");
                writer.WriteLine("\t<category>" + HttpUtility.HtmlEncode(info.Category) + "</category>");
                writer.WriteLine("\t<managed>" + HttpUtility.HtmlEncode(info.Created.ToString()) + "</managed>");
                writer.WriteLine("\t<guid>" + HttpUtility.HtmlEncode(info.GUID.ToString()) + "</guid>");
                writer.WriteLine("\t<hash>" + HttpUtility.HtmlEncode(TextUtility.ByteArrayToString(info.Hash)) + "</hash>");
                // Size and Posts are written through ToString without HtmlEncode, unlike the text
                // fields around them.
                writer.WriteLine("\t<size>" + info.Size.ToString() + "</size>");
                writer.WriteLine("\t<posts>" + info.Posts.ToString() + "</posts>");
                writer.WriteLine("\t<title>" + HttpUtility.HtmlEncode(info.Title) + "</title>");
                writer.WriteLine("\t<update>" + HttpUtility.HtmlEncode(info.Update.ToString()) + "</update>");
                writer.WriteLine("\t<type>" + HttpUtility.HtmlEncode(WebTypeToString.ToString(info.Type)) + "</type>");
                // state always holds one of the four fixed literals set above, so it is written
                // without encoding.
                writer.WriteLine("\t<state>" + state + "</state>");
                writer.WriteLine("</thread>");
            }
            writer.WriteLine("</threads>");
            // Closing the writer only ends writing; the text is then taken from the builder, which
            // is still readable after the close.
            writer.Close();
            return builder.ToString();
        }

        /// <summary>
        /// ひとつのスレッドの Xml を生成し返す
        /// </summary>
        /// <param name="info">スレ情報</param>
        /// <returns>反映された Xml</returns>
        public static string GenerateBbsXML(WebHeaderInfo info)
        {
            // All posts are read before any output is built, so a failing read throws before
            // anything is written.
            WebPostInfo[] infos = WebCacheReader.ReadAllPost(info.GUID);
            StringBuilder builder = new StringBuilder();
            StringWriter writer = new StringWriter(builder);
            writer.WriteLine("<thread>");
            writer.WriteLine("<info>");
            writer.WriteLine("\t<title>" + HttpUtility.HtmlEncode(info.Title) + "</title>");
            writer.WriteLine("\t<category>" + HttpUtility.HtmlEncode(info.Category) + "</category>");
            writer.WriteLine("\t<type>" + HttpUtility.HtmlEncode(WebTypeToString.ToString(info.Type)) + "</type>");
            writer.WriteLine("\t<update>" + HttpUtility.HtmlEncode(info.Update.ToString()) + "</update>");
            writer.WriteLine("\t<guid>" + HttpUtility.HtmlEncode(info.GUID.ToString()) + "</guid>");
            writer.WriteLine("\t<hash>" + HttpUtility.HtmlEncode(TextUtility.ByteArrayToString(info.Hash)) + "</hash>");
            writer.WriteLine("\t<managed>" + HttpUtility.HtmlEncode(info.Created.ToString()) + "</managed>");
            writer.WriteLine("\t<size>" + info.Size.ToString() + "</size>");
            writer.WriteLine("\t<posts>" + info.Posts.ToString() + "</posts>");
            writer.WriteLine("</info>");
            foreach (WebPostInfo postInfo in infos)
            {
                writer.WriteLine("<post>");
                writer.WriteLine("\t<body>" + HttpUtility.HtmlEncode(postInfo.Body) + "</body>");
                writer.WriteLine("\t<filename>" + HttpUtility.HtmlEncode(postInfo.FileName) + "</filename>");
                writer.WriteLine("\t<guid>" + HttpUtility.HtmlEncode(postInfo.GUID.ToString()) + "</guid>");
                writer.WriteLine("\t<name>" + HttpUtility.HtmlEncode(postInfo.Name) + "</name>");
                writer.WriteLine("\t<posted>" + HttpUtility.HtmlEncode(postInfo.Posted.ToString()) + "</posted>");
                // The trip is optional, and posts with a null Trip get no trip element at all.
                // Otherwise the stored bytes are decoded as ASCII and passed through
                // TextUtility.XmlToTrip before escaping.
                if (postInfo.Trip != null)
                {
                    writer.WriteLine("\t<trip>" + HttpUtility.HtmlEncode(TextUtility.XmlToTrip(Encoding.ASCII.GetString(postInfo.Trip))) + "</trip>");
                }
                // Unlike trip, the id element is written for every post, derived from the post
                // GUID through TextUtility.GuidToResID.
                writer.WriteLine("\t<id>" + HttpUtility.HtmlEncode(TextUtility.GuidToResID(postInfo.GUID)) + "</id>");
                writer.WriteLine("</post>");
            }
            writer.WriteLine("</thread>");
            writer.Close();
            return builder.ToString();
        }
    }
}
