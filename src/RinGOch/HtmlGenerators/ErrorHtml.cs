/*
 * Builds a minimal error page from an encoded message and optional exception text. It returns
 * bytes in the configured HTML encoding, which the page also declares as its meta charset.
 */
using System;

namespace RinGOch.HtmlGenerators {
	/// <summary>
	/// エラーページのHTMLを返す
	/// </summary>
	public class ErrorHtml {
		public static byte[] Generate(string message, Exception ex) {
			// Line breaks become <br> after encoding, so the inserted tags are not escaped.
			string html = "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=" +
				HttpServerSetting.HtmlEncoding.WebName + "\"><title>Error</title></head><body>\r\n" +
				"<h1>Error</h1>\r\n<p>" + HttpUtility.HtmlEncode(message).Replace("\r\n", "<br>\r\n") + "</p>\r\n";
			// The exception's full text, including its stack trace, is shown encoded inside pre.
			if (ex != null)
				html += "<pre>" + HttpUtility.HtmlEncode(ex.ToString()) + "</pre>\r\n";
			html += "</body></html>\r\n";
			return HttpServerSetting.HtmlEncoding.GetBytes(html);
		}
	}
}
