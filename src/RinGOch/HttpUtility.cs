/*
 * Wraps the URL and HTML encode and decode methods of System.Web.HttpUtility behind static methods
 * of the same names, each forwarding its arguments unchanged. The only added behaviour is in the
 * one-argument UrlDecode, which decodes with HttpServerSetting.HtmlEncoding instead of the library
 * default.
 */
using System.Web;

namespace RinGOch
{                  
    /// <summary>
    /// HttpUtility の概要の説明です。
    /// </summary>
    public class HttpUtility
    {
        public static string UrlDecode(string url)
        {
            // Decodes with the shared setting, which is UTF-8 unless reassigned. The one-argument
            // UrlEncode uses the library default, so a round trip in another encoding needs the
            // two-argument UrlEncode.
            return System.Web.HttpUtility.UrlDecode(url, HttpServerSetting.HtmlEncoding);
        }

        public static string UrlDecode(string url, System.Text.Encoding encoding)
        {
            return System.Web.HttpUtility.UrlDecode(url, encoding);
        }

        public static byte[] UrlDecodeToBytes(string url)
        {
            return System.Web.HttpUtility.UrlDecodeToBytes(url);
        }

        public static byte[] UrlDecodeToBytes(byte[] bytes, int offset, int count)
        {
            return System.Web.HttpUtility.UrlDecodeToBytes(bytes, offset, count);
        }

        public static byte[] UrlDecodeToBytes(string url, System.Text.Encoding encoding)
        {
            return System.Web.HttpUtility.UrlDecodeToBytes(url, encoding);
        }
        public static string UrlEncode(string url)
        {
            return System.Web.HttpUtility.UrlEncode(url);
        }
        public static string UrlEncode(string url, System.Text.Encoding encoding)
        {
            return System.Web.HttpUtility.UrlEncode(url, encoding);
        }

        public static string HtmlEncode(string html)
        {
            return System.Web.HttpUtility.HtmlEncode(html);
        }

        public static string HtmlDecode(string html)
        {
            return System.Web.HttpUtility.HtmlDecode(html);
        }
	}
}
