/*
 * For an authorised request, writes the posted privateKey as ASCII bytes to a new file in the trip
 * folder under the current directory, named with a fresh GUID. It then returns trip_generated.html
 * with the trip that TextUtility.XmlToTrip derives from the key. A missing or empty key, or any
 * failure while writing, renders trip_error.html instead.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace RinGOch.PostProcessors
{
    /// <summary>
    /// TRIP生成処理をするクラス
    /// </summary>
    public class TripGenerateProcessor
    {
        /// <summary>
        /// TRIP生成ページ処理
        /// </summary>
        /// <param name="param">投稿</param>
        /// <returns>処理後の情報</returns>
        public static byte[] Process(StringDictionary param)
        {
            if (HttpServer.HasAuthority(param))
            {
                try
                {
                    string privateKey = param["privateKey"];

                    if (privateKey != null && privateKey != "")
                    {
                        // Encoding.ASCII replaces non-ASCII characters with '?', so a key
                        // containing them is stored and converted in that changed form.
                        byte[] data = Encoding.ASCII.GetBytes(privateKey);

                        // FileMode.Create would overwrite an existing file; each call gets a new
                        // GUID file name.
                        using (FileStream stream = new FileStream(Path.Combine(Environment.CurrentDirectory, "trip\\" + Guid.NewGuid().ToString() + ".xml"), FileMode.Create))
                        {
                            stream.Write(data, 0, data.Length);
                            stream.Close();
                        }

                        return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\trip_generated.html").Replace("%_trip%", TextUtility.XmlToTrip(privateKey)));
                    }
                    else
                    {
                        throw new Exception();
                    }
                }
                catch
                {
                    return HttpServerSetting.HtmlEncoding.GetBytes(HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\trip_error.html"));
                }
            }
            else
            {
                throw HttpException.UnauthorizedException;
            }
        }
    }
}
