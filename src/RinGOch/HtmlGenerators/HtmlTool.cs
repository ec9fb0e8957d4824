using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;

namespace RinGOch.HtmlGenerators
{
    public class HtmlTool
    {
        static HtmlTool()
        {
            foreach (char c in Path.InvalidPathChars)
            {
                _InvalidPathPattern += Regex.Escape(c.ToString()) + "|";
            }
            _InvalidPathPattern = "(" + Regex.Escape("../")
                 + "|" + _InvalidPathPattern.TrimEnd(new char[] { '|' }) + ")";
            VaildUriScheme = new Hashtable();
            VaildUriScheme.Add("src", null);
            VaildUriScheme.Add("href", null);
            VaildUriScheme.Add("cite", null);
            VaildUriScheme.Add("action", null);
            VaildUriScheme.Add("background", null);
            VaildElements = new Hashtable();
            VaildElements.Add("a", new ValidElementDadta("a", "href", "name", "target"));
            VaildElements.Add("abbr", new ValidElementDadta("abbr"));
            VaildElements.Add("acronym", new ValidElementDadta("acronym"));
            VaildElements.Add("address", new ValidElementDadta("address"));
            VaildElements.Add("b", new ValidElementDadta("b"));
            VaildElements.Add("basefont", new ValidElementDadta("basefont", "face"));
            VaildElements.Add("big", new ValidElementDadta("big"));
            VaildElements.Add("blockquote", new ValidElementDadta("blockquote", "cite"));
            VaildElements.Add("body", new ValidElementDadta("body"));
            VaildElements.Add("br", new ValidElementDadta("br", "clear"));
            VaildElements.Add("col", new ValidElementDadta("col", "span"));
            VaildElements.Add("dfn", new ValidElementDadta("dfn"));
            VaildElements.Add("em", new ValidElementDadta("em"));
            VaildElements.Add("fieldset", new ValidElementDadta("fieldset"));
            VaildElements.Add("caption", new ValidElementDadta("caption"));
            VaildElements.Add("center", new ValidElementDadta("center"));
            VaildElements.Add("cite", new ValidElementDadta("cite"));
            VaildElements.Add("code", new ValidElementDadta("code"));
            VaildElements.Add("div", new ValidElementDadta("div"));
            VaildElements.Add("del", new ValidElementDadta("del"));
            VaildElements.Add("dl", new ValidElementDadta("dl"));
            VaildElements.Add("dd", new ValidElementDadta("dd"));
            VaildElements.Add("dt", new ValidElementDadta("dt"));
            VaildElements.Add("html", new ValidElementDadta("html", "xmlns", "lang"));
            VaildElements.Add("head", new ValidElementDadta("head"));
            VaildElements.Add("font", new ValidElementDadta("font", "face"));
            VaildElements.Add("form", new ValidElementDadta("form", "action", "method", "target", "enctype"));
            VaildElements.Add("h1", new ValidElementDadta("h1"));
            VaildElements.Add("h2", new ValidElementDadta("h2"));
            VaildElements.Add("h3", new ValidElementDadta("h3"));
            VaildElements.Add("h4", new ValidElementDadta("h4"));
            VaildElements.Add("h5", new ValidElementDadta("h5"));
            VaildElements.Add("h6", new ValidElementDadta("h6"));
            VaildElements.Add("hr", new ValidElementDadta("hr"));
            VaildElements.Add("i", new ValidElementDadta("i"));
            VaildElements.Add("img", new ValidElementDadta("img", "src"));
            VaildElements.Add("input", new ValidElementDadta("input", "type", "name", "value", "tabindex", "checked"));
            VaildElements.Add("ins", new ValidElementDadta("ins"));
            VaildElements.Add("kbd", new ValidElementDadta("kbd"));
            VaildElements.Add("label", new ValidElementDadta("label", "for"));
            VaildElements.Add("legend", new ValidElementDadta("legend"));
            VaildElements.Add("li", new ValidElementDadta("li"));
            VaildElements.Add("link", new ValidElementDadta("link", "type", "rel", "href"));
            VaildElements.Add("meta", new ValidElementDadta("meta", "name", "content", "http-equiv"));
            VaildElements.Add("ol", new ValidElementDadta("ol"));
            VaildElements.Add("optgroup", new ValidElementDadta("optgroup", "label"));
            VaildElements.Add("option", new ValidElementDadta("option", "value"));
            VaildElements.Add("p", new ValidElementDadta("p"));
            VaildElements.Add("pre", new ValidElementDadta("pre"));
            VaildElements.Add("q", new ValidElementDadta("q"));
            VaildElements.Add("s", new ValidElementDadta("s"));
            VaildElements.Add("samp", new ValidElementDadta("samp"));
            VaildElements.Add("select", new ValidElementDadta("select", "name", "accesskey", "tabindex"));
            VaildElements.Add("small", new ValidElementDadta("small"));
            VaildElements.Add("span", new ValidElementDadta("span"));
            VaildElements.Add("strike", new ValidElementDadta("strike"));
            VaildElements.Add("strong", new ValidElementDadta("strong"));
            VaildElements.Add("sub", new ValidElementDadta("sub"));
            VaildElements.Add("sup", new ValidElementDadta("sup"));
            VaildElements.Add("table", new ValidElementDadta("table", "cellpadding", "cellspacing"));
            VaildElements.Add("tbody", new ValidElementDadta("tbody"));
            VaildElements.Add("td", new ValidElementDadta("td", "rowspan", "colspan"));
            VaildElements.Add("textarea", new ValidElementDadta("textarea", "name", "cols", "rows"));
            VaildElements.Add("tfoot", new ValidElementDadta("tfoot"));
            VaildElements.Add("th", new ValidElementDadta("th", "rowspan", "colspan"));
            VaildElements.Add("thead", new ValidElementDadta("thead"));
            VaildElements.Add("title", new ValidElementDadta("title"));
            VaildElements.Add("tr", new ValidElementDadta("tr"));
            VaildElements.Add("tt", new ValidElementDadta("tt"));
            VaildElements.Add("u", new ValidElementDadta("u"));
            VaildElements.Add("ul", new ValidElementDadta("ul"));
            VaildElements.Add("var", new ValidElementDadta("var"));
        }
        private class ValidElementDadta
        {
            public static readonly string[] AlwayValidAttributes
                = new string[] { 
				"align", 
				"alt", 
				"background", 
				"bgcolor", 
				"border", 
				"cite", 
				"class", 
				"datetime", 
				"height", 
				"id", 
				"size", 
				"style",
				"title", 
				"type", 
				"valign", 
				"width" };

            public string ElementName;
            public string[] Attributes;

            public ValidElementDadta(string element, params string[] attri)
            {
                ElementName = element;
                Attributes = attri;
                ElementName = ElementName.ToLower();
                for (int i = 0; i < Attributes.Length; i++)
                {
                    Attributes[i] = Attributes[i].ToLower();
                }
            }

            public bool IsVaildAttribute(string att)
            {
                string f = att.ToLower();
                if (Array.IndexOf(Attributes, f) >= 0)
                {
                    return true;
                }
                if (Array.IndexOf(AlwayValidAttributes, f) >= 0)
                {
                    return true;
                }
                return false;
            }
        }

        private static Hashtable VaildElements;
        private static Hashtable VaildUriScheme;
        private static string _InvalidPathPattern;

        public static string CancelDangerTag(string html)
        {
            return Regex.Replace(html, @"\<(((?!(%|!))\s*(?<slash>(/|))\s*(?<ele>[^\>\s/]+)(?<att>[^\>]*?))|((?<ele>![^\>]*)))\>", new MatchEvaluator(MatchBracketEvaluator), RegexOptions.Singleline);
        }

        private static string MatchBracketEvaluator(Match match)
        {
            string element = match.Groups["ele"].Value.Trim();
            string attribute = (match.Groups["att"].Success) ? match.Groups["att"].Value.Trim() : "";
            string attparams = "";

            ValidElementDadta validState = VaildElements[element.ToLower()] as ValidElementDadta;
            if (validState == null)
            {
                if (element.StartsWith("!"))
                {
                    return "<" + element + ">";
                }
                return HttpUtility.HtmlEncode(match.Value);
            }

            MatchCollection attmatches = Regex.Matches(
                attribute,
                @"(((?<name>[^=]+)=\s*(?<value>(""[^""]*""|[^\s]*)))|\s*(?<slash>/)\s*)",
                RegexOptions.Singleline);
            foreach (Match attm in attmatches)
            {
                if (attm.Groups["slash"].Success)
                {
                    return "<" + element + " " + attparams + "/>";
                }

                string attName = (attm.Groups["name"].Success) ? attm.Groups["name"].Value.Trim() : "";
                string attValue = (attm.Groups["value"].Success) ? attm.Groups["value"].Value.Trim().Trim(new char[] { '"' }) : "";

                // ホワイトリストに記載されている属性のみ有効にする
                if (validState.IsVaildAttribute(attName.ToLower()) && IsValidUriScheme(attName.ToLower(), attValue.ToLower()))
                {
                    CheckStyle(attName, ref attValue);
                    attparams += attName.ToLower() + "=\"" + attValue.Replace("\"", "&quot;") + "\" ";
                }
            }

            return "<" + match.Groups["slash"].Value
                + element + ((attparams == "") ? "" : " ") + attparams.Trim() + ">";
        }

        /// <summary>
        /// 特定属性値の再チェック
        /// </summary>
        /// <param name="attName"></param>
        /// <param name="attValue"></param>
        private static void CheckStyle(string attName, ref string attValue)
        {
            if (attName.ToLower() == "style")
            {
                attValue = CancelDangerCSS(attValue);
            }
        }

        private static bool IsValidUriScheme(string url)
        {
            url = HttpUtility.UrlDecode(HttpUtility.HtmlDecode(url));
            if (Regex.IsMatch(url, _InvalidPathPattern)) { return false; }
            if (url.StartsWith("http://") || url.StartsWith("https://") || url.StartsWith("ftp://")) { return true; }
            if (url.StartsWith("files/")) { return true; }
            if (url.StartsWith("&local;") || url.StartsWith("%")) { return true; }
            return false;
        }

        private static bool IsValidUriScheme(string attName, string attValue)
        {
            if (attName == "content")
            {
                // meta refresh の秒数に続く URL
                Match refresh = Regex.Match(HttpUtility.HtmlDecode(attValue), @"^\s*[\d.]+\s*[;,\s]\s*(url\s*=\s*)?[""']?(?<url>[^""']+)");
                return !refresh.Success || IsValidUriScheme(refresh.Groups["url"].Value);
            }
            if (!VaildUriScheme.ContainsKey(attName)) { return true; }
            return IsValidUriScheme(attValue);
        }

        public static string CancelDangerCSS(string css)
        {
            css = Regex.Replace(css, @"\\[^'""\{};:\(\)\#A\*]{1}", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string removed;
            do
            {
                removed = css;
                css = Regex.Replace(css, @"javascript|vbscript|@import|cookie|eval|expression|behavior|behaviour|binding|include-source|@i", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            } while (css != removed);
            css = Regex.Replace(css, @"url\s*\((""(?<url>[^""]*)""\s*\)|(?<url>[^\)]*)\))", new MatchEvaluator(MatchCssUrlEvaluator), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            css = css.Replace("<", "&lt;").Replace(">", "&gt;");
            return css;
        }

        private static string MatchCssUrlEvaluator(Match match)
        {
            string mUrl = (match.Groups["url"].Success) ? match.Groups["url"].Value.Trim() : "";
            if (IsValidUriScheme(mUrl.ToLower()))
            {
                return "url(\"" + mUrl + "\")";
            }
            return "url()";
        }

        public static string GetCookieValue(string cookie, string name)
        {
            if (cookie == null) { cookie = ""; }
            Match match = Regex.Match(cookie, @"(^|;)\s*" + Regex.Escape(name) + "=" + "(?<value>[^;]*)");
            if (match.Groups["value"].Success)
            {
                return match.Groups["value"].Value;
            }
            else
            {
                return "";
            }
        }
    }
}
