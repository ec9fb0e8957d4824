/*
 * Wraps each p2p address found in text in an anchor to the local gateway. The href is the gateway
 * address followed by the path, and the visible text keeps the original address.
 */
using System.Text.RegularExpressions;

namespace RinGOch.HtmlGenerators {
	/// <summary>
	/// http://ringoch.p2p/... のリンクをこのゲートウェイへのリンクにする
	/// </summary>
	public class P2PLinkReplacer {
		public static string Replace(string text) {
			return Regex.Replace(text, @"(?<link>h?ttp://ringoch\.p2p/(?<addr>[a-zA-Z0-9/_#%&+*:;~?@{}|\[\]\-=,.]*))",
				"<a href=\"" + HttpHtmlGenerator.CreateLocalAddress() + "${addr}\">${link}</a>", RegexOptions.Multiline | RegexOptions.IgnoreCase);
		}
	}
}
