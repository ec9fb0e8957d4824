/*
 * Sanitizes user-supplied HTML and CSS against whitelists, and reads single cookie values.
 * CancelDangerTag finds each angle-bracket tag with a regex and hands it to MatchBracketEvaluator.
 * That evaluator keeps only elements listed in ValidElements and, on each one, only attributes
 * that ValidElementData allows and whose URI passes IsValidUriScheme; the URI check applies to
 * names in UriAttributes and to meta refresh content. Style values go through CancelDangerCSS,
 * which strips escapes and keywords and rewrites url(...) with the same URI check. The static
 * constructor fills the shared tables and the path regex before any of these static methods can
 * run.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.IO;

namespace RinGOch.HtmlGenerators
{
    public class HtmlTool
    {
        /// <summary>
        /// Runs once before any static member is used, so the tables below exist before
        /// CancelDangerTag or CancelDangerCSS reads them.
        /// </summary>
        static HtmlTool()
        {
            // _InvalidPathPattern starts as null, and concatenating onto null yields just the
            // added text, so this loop builds "x|y|...|" from the platform's invalid path
            // characters, each regex-escaped.
            foreach (char c in Path.InvalidPathChars)
            {
                _InvalidPathPattern += Regex.Escape(c.ToString()) + "|";
            }
            // The trailing bar is trimmed and the escaped "../" is put first in one group, so the
            // pattern matches any parent-directory step or any single invalid path character
            // anywhere in a string.
            _InvalidPathPattern = "(" + Regex.Escape("../")
                 + "|" + _InvalidPathPattern.TrimEnd(new char[] { '|' }) + ")";
            // Only the keys matter; the values are null. IsValidUriScheme checks the values of
            // these attributes, and the lookup is by lowercase name.
            UriAttributes = new Hashtable();
            UriAttributes.Add("src", null);
            UriAttributes.Add("href", null);
            UriAttributes.Add("cite", null);
            UriAttributes.Add("action", null);
            UriAttributes.Add("background", null);
            // Element whitelist keyed by lowercase tag name. Each entry lists the attributes
            // allowed for that element on top of ValidElementData.AlwaysValidAttributes. A
            // duplicate key would make Hashtable.Add throw inside the static constructor.
            ValidElements = new Hashtable();
            ValidElements.Add("a", new ValidElementData("a", "href", "name", "target"));
            ValidElements.Add("abbr", new ValidElementData("abbr"));
            ValidElements.Add("acronym", new ValidElementData("acronym"));
            ValidElements.Add("address", new ValidElementData("address"));
            ValidElements.Add("b", new ValidElementData("b"));
            ValidElements.Add("basefont", new ValidElementData("basefont", "face"));
            ValidElements.Add("big", new ValidElementData("big"));
            ValidElements.Add("blockquote", new ValidElementData("blockquote", "cite"));
            ValidElements.Add("body", new ValidElementData("body"));
            ValidElements.Add("br", new ValidElementData("br", "clear"));
            ValidElements.Add("col", new ValidElementData("col", "span"));
            ValidElements.Add("dfn", new ValidElementData("dfn"));
            ValidElements.Add("em", new ValidElementData("em"));
            ValidElements.Add("fieldset", new ValidElementData("fieldset"));
            ValidElements.Add("caption", new ValidElementData("caption"));
            ValidElements.Add("center", new ValidElementData("center"));
            ValidElements.Add("cite", new ValidElementData("cite"));
            ValidElements.Add("code", new ValidElementData("code"));
            ValidElements.Add("div", new ValidElementData("div"));
            ValidElements.Add("del", new ValidElementData("del"));
            ValidElements.Add("dl", new ValidElementData("dl"));
            ValidElements.Add("dd", new ValidElementData("dd"));
            ValidElements.Add("dt", new ValidElementData("dt"));
            ValidElements.Add("html", new ValidElementData("html", "xmlns", "lang"));
            ValidElements.Add("head", new ValidElementData("head"));
            ValidElements.Add("font", new ValidElementData("font", "face"));
            ValidElements.Add("form", new ValidElementData("form", "action", "method", "target", "enctype"));
            ValidElements.Add("h1", new ValidElementData("h1"));
            ValidElements.Add("h2", new ValidElementData("h2"));
            ValidElements.Add("h3", new ValidElementData("h3"));
            ValidElements.Add("h4", new ValidElementData("h4"));
            ValidElements.Add("h5", new ValidElementData("h5"));
            ValidElements.Add("h6", new ValidElementData("h6"));
            ValidElements.Add("hr", new ValidElementData("hr"));
            ValidElements.Add("i", new ValidElementData("i"));
            ValidElements.Add("img", new ValidElementData("img", "src"));
            ValidElements.Add("input", new ValidElementData("input", "type", "name", "value", "tabindex", "checked"));
            ValidElements.Add("ins", new ValidElementData("ins"));
            ValidElements.Add("kbd", new ValidElementData("kbd"));
            ValidElements.Add("label", new ValidElementData("label", "for"));
            ValidElements.Add("legend", new ValidElementData("legend"));
            ValidElements.Add("li", new ValidElementData("li"));
            ValidElements.Add("link", new ValidElementData("link", "type", "rel", "href"));
            ValidElements.Add("meta", new ValidElementData("meta", "name", "content", "http-equiv"));
            ValidElements.Add("ol", new ValidElementData("ol"));
            ValidElements.Add("optgroup", new ValidElementData("optgroup", "label"));
            ValidElements.Add("option", new ValidElementData("option", "value"));
            ValidElements.Add("p", new ValidElementData("p"));
            ValidElements.Add("pre", new ValidElementData("pre"));
            ValidElements.Add("q", new ValidElementData("q"));
            ValidElements.Add("s", new ValidElementData("s"));
            ValidElements.Add("samp", new ValidElementData("samp"));
            ValidElements.Add("select", new ValidElementData("select", "name", "accesskey", "tabindex"));
            ValidElements.Add("small", new ValidElementData("small"));
            ValidElements.Add("span", new ValidElementData("span"));
            ValidElements.Add("strike", new ValidElementData("strike"));
            ValidElements.Add("strong", new ValidElementData("strong"));
            ValidElements.Add("sub", new ValidElementData("sub"));
            ValidElements.Add("sup", new ValidElementData("sup"));
            ValidElements.Add("table", new ValidElementData("table", "cellpadding", "cellspacing"));
            ValidElements.Add("tbody", new ValidElementData("tbody"));
            ValidElements.Add("td", new ValidElementData("td", "rowspan", "colspan"));
            ValidElements.Add("textarea", new ValidElementData("textarea", "name", "cols", "rows"));
            ValidElements.Add("tfoot", new ValidElementData("tfoot"));
            ValidElements.Add("th", new ValidElementData("th", "rowspan", "colspan"));
            ValidElements.Add("thead", new ValidElementData("thead"));
            ValidElements.Add("title", new ValidElementData("title"));
            ValidElements.Add("tr", new ValidElementData("tr"));
            ValidElements.Add("tt", new ValidElementData("tt"));
            ValidElements.Add("u", new ValidElementData("u"));
            ValidElements.Add("ul", new ValidElementData("ul"));
            ValidElements.Add("var", new ValidElementData("var"));
        }
        /// <summary>
        /// One whitelisted element with the attributes allowed only on it.
        /// </summary>
        private class ValidElementData
        {
            /// <summary>
            /// Attributes accepted on every whitelisted element. "background" and "cite" are also
            /// keys of UriAttributes, so their values still face the URI check.
            /// </summary>
            public static readonly string[] AlwaysValidAttributes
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

            /// <summary>
            /// Lowercases the name and every attribute so that IsValidAttribute can compare
            /// exactly. The params array is lowercased in place.
            /// </summary>
            public ValidElementData(string element, params string[] attri)
            {
                ElementName = element;
                Attributes = attri;
                ElementName = ElementName.ToLower();
                for (int i = 0; i < Attributes.Length; i++)
                {
                    Attributes[i] = Attributes[i].ToLower();
                }
            }

            /// <summary>
            /// Case-insensitive: att is lowercased and looked up first in the element's own list,
            /// then in the shared list. For example, "HREF" on "a" is accepted, while "onclick" is
            /// rejected on every element.
            /// </summary>
            public bool IsValidAttribute(string att)
            {
                string f = att.ToLower();
                if (Array.IndexOf(Attributes, f) >= 0)
                {
                    return true;
                }
                if (Array.IndexOf(AlwaysValidAttributes, f) >= 0)
                {
                    return true;
                }
                return false;
            }
        }

        private static Hashtable ValidElements;
        private static Hashtable UriAttributes;
        private static string _InvalidPathPattern;

        /// <summary>
        /// Rewrites every "&lt;...&gt;" in html. The first branch takes an optional "/", an element
        /// name that runs up to whitespace, "/" or "&gt;", and the rest as attributes. The second
        /// branch takes content beginning with "!". A tag beginning "&lt;%" fits neither branch and
        /// is left as written. Singleline lets a tag span line breaks.
        /// </summary>
        public static string CancelDangerTag(string html)
        {
            return Regex.Replace(html, @"\<(((?!(%|!))\s*(?<slash>(/|))\s*(?<ele>[^\>\s/]+)(?<att>[^\>]*?))|((?<ele>![^\>]*)))\>", new MatchEvaluator(MatchBracketEvaluator), RegexOptions.Singleline);
        }

        private static string MatchBracketEvaluator(Match match)
        {
            // In the "!" branch, ele holds the whole content after "<", so "<!DOCTYPE html>"
            // yields "!DOCTYPE html" and att does not succeed.
            string element = match.Groups["ele"].Value.Trim();
            string attribute = (match.Groups["att"].Success) ? match.Groups["att"].Value.Trim() : "";
            string attparams = "";

            // The lookup uses the lowercase name, but the rebuilt tag keeps the element's original
            // case.
            ValidElementData validElement = ValidElements[element.ToLower()] as ValidElementData;
            if (validElement == null)
            {
                // Declarations and comments come back unchanged apart from trimming.
                if (element.StartsWith("!"))
                {
                    return "<" + element + ">";
                }
                // Unknown elements are not dropped. The whole tag, brackets included, goes through
                // HttpUtility.HtmlEncode instead of being emitted as a tag.
                return HttpUtility.HtmlEncode(match.Value);
            }

            // Splits the attribute text into name=value pairs or a lone "/". A value is either a
            // double-quoted string or a run of non-space characters. The name is everything before
            // "=", so it can carry leading spaces, which are trimmed below.
            MatchCollection attmatches = Regex.Matches(
                attribute,
                @"(((?<name>[^=]+)=\s*(?<value>(""[^""]*""|[^\s]*)))|\s*(?<slash>/)\s*)",
                RegexOptions.Singleline);
            foreach (Match attm in attmatches)
            {
                // A "/" ends processing: the tag is emitted self-closed with only the attributes
                // gathered so far, and a closing tag's leading "/" is not kept. For example, `<br
                // clear="all" />` gives `<br clear="all" />`, and `<br/>` gives `<br />`.
                if (attm.Groups["slash"].Success)
                {
                    return "<" + element + " " + attparams + "/>";
                }

                string attName = (attm.Groups["name"].Success) ? attm.Groups["name"].Value.Trim() : "";
                // Surrounding double quotes are trimmed. A single-quoted value keeps its quotes
                // and ends at the first space.
                string attValue = (attm.Groups["value"].Success) ? attm.Groups["value"].Value.Trim().Trim(new char[] { '"' }) : "";

                // ホワイトリストに記載されている属性のみ有効にする
                if (validElement.IsValidAttribute(attName.ToLower()) && IsValidUriScheme(attName.ToLower(), attValue.ToLower()))
                {
                    // Both checks above see the lowercased name and value, but the stored value
                    // keeps its case. Style values are cleaned before quote escaping, so a
                    // url("x") produced by CancelDangerCSS is written as url(&quot;x&quot;).
                    CheckStyle(attName, ref attValue);
                    // Each kept pair is written with a lowercase name and a double-quoted value,
                    // with inner quotes escaped, and is followed by one space.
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
            // Only style values are rechecked; every other value passes through unchanged.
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
            // Meta content is URL-checked only when it looks like a refresh value: a number, a
            // separator, an optional "url=", an optional quote, then the URL. For example, "5;
            // url=javascript:x" yields "javascript:x" and is rejected, while "text/html" does not
            // match and passes.
            if (attName == "content")
            {
                // meta refresh の秒数に続く URL
                Match refresh = Regex.Match(HttpUtility.HtmlDecode(attValue), @"^\s*[\d.]+\s*[;,\s]\s*(url\s*=\s*)?[""']?(?<url>[^""']+)");
                return !refresh.Success || IsValidUriScheme(refresh.Groups["url"].Value);
            }
            // Attributes outside UriAttributes pass. The name must already be lowercase to match
            // the keys.
            if (!UriAttributes.ContainsKey(attName)) { return true; }
            return IsValidUriScheme(attValue);
        }

        /// <summary>
        /// The steps run in order: escapes are removed, keywords are removed, url(...) is rebuilt,
        /// and angle brackets are escaped.
        /// </summary>
        public static string CancelDangerCSS(string css)
        {
            // Removes a backslash together with the one character after it, unless that character
            // is a quote, brace, semicolon, colon, parenthesis, "#", "A" or "a", or "*". For
            // example, "ex\pression" becomes "exression". This runs before the keyword pass, so
            // the keyword pass sees the joined text.
            css = Regex.Replace(css, @"\\[^'""\{};:\(\)\#A\*]{1}", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string removed;
            // Keyword removal repeats until a pass changes nothing, so removing one keyword cannot
            // leave another behind. For example, "javajavascriptscript" becomes "javascript" after
            // the first pass and "" after the second. The "@i" alternative removes any "@i" text.
            do
            {
                removed = css;
                css = Regex.Replace(css, @"javascript|vbscript|@import|cookie|eval|expression|behavior|behaviour|binding|include-source|@i", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            } while (css != removed);
            // Each url(...), either double-quoted or unquoted up to ")", is rebuilt by
            // MatchCssUrlEvaluator.
            css = Regex.Replace(css, @"url\s*\((""(?<url>[^""]*)""\s*\)|(?<url>[^\)]*)\))", new MatchEvaluator(MatchCssUrlEvaluator), RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Escaping the angle brackets last keeps any "<" or ">" left in the CSS from being
            // read as tag delimiters.
            css = css.Replace("<", "&lt;").Replace(">", "&gt;");
            return css;
        }

        private static string MatchCssUrlEvaluator(Match match)
        {
            // The check uses the lowercased URL and the output keeps the original case. A
            // single-quoted url keeps its quotes here, fails the check and becomes "url()".
            string mUrl = (match.Groups["url"].Success) ? match.Groups["url"].Value.Trim() : "";
            if (IsValidUriScheme(mUrl.ToLower()))
            {
                return "url(\"" + mUrl + "\")";
            }
            return "url()";
        }

        /// <summary>
        /// Returns the value of the first "name=" that starts the string or follows ";" and
        /// optional spaces, taken up to the next ";" or the end. Matching is case-sensitive and the
        /// value is not trimmed. A null cookie or a missing name gives "". For example, "a=1; b=2"
        /// with "b" gives "2", and "ab=3" does not match "b".
        /// </summary>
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
