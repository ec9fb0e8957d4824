/*
 * Finds escaped <code lang="...">...</code> blocks that start a line and replaces each one with
 * syntax-colored HTML. The lang value names a rule file under template\code\, read through
 * HttpHtmlGenerator.ReadTemplateFile. Its [setting] section gives comma-separated colors and
 * styles for each rule kind. Its bracketed sections such as [word1], [line2] or [span1] list
 * patterns, one per line. Coloring turns each section into a regex and wraps every match in a span
 * through ColoringProc, which reads the color and style from two static fields that Coloring sets
 * just before each replace.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace RinGOch.WikiEngine
{
	public class CodeTagReplacer
	{
        private const string TAG_CODE = "code";
        private const string TAG_BEGIN = "&lt;";
        private const string TAG_END = "&gt;";

        /// <summary>
        /// Color and style for the current Coloring pass. Because they are static and read by
        /// ColoringProc, Coloring must assign them before each Regex.Replace that uses that
        /// evaluator.
        /// </summary>
        private static string _color = "";
        private static string _style = "";

        public static string Transform(string contents)
        {
            // The lang value may not contain '&', so it ends at the escaped closing quote. The
            // source group is lazy and spans newlines, so each block ends at its first
            // &lt;/code&gt;.
            string patternCode = @"^&lt;code lang=&quot;(?<lang>[^&]+?)&quot;" +
                "&gt;(?<source>[\\s\\S]+?)&lt;/code&gt;";
            return Regex.Replace(contents, patternCode,
                new MatchEvaluator(CodeReplacer), RegexOptions.Multiline);
        }


        public static string CodeReplacer(Match match)
        {
            // Decoding and then re-encoding leaves the body encoded once. For example, an incoming
            // &lt; becomes < and then &lt; again instead of &amp;lt;.
            string code = HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(
                match.Groups["source"].Value));

            string lang = match.Groups["lang"].Value;
            // An empty lang, ".", "..", or a name with a character that is invalid in file names
            // leaves the whole block unchanged.
            if (!IsPlainFileName(lang))
            {
                return match.Value;
            }

            string src = HttpHtmlGenerator.ReadTemplateFile(
                @"template\code\" + lang);

            // Splitting on '\n' can leave a '\r' at the end of each line. That is why the header
            // checks use StartsWith and the second pass trims '\r'.
            string[] coloringRules = (src).Split('\n');

            string pattern = "";
            string type = "";

            // Each array defaults to three empty entries indexed by depth 0 to 2, so a missing
            // setting key gives an empty color or style for depths 1 to 3.
            string[] wordColor = new string[] { "", "", "" };
            string[] wordStyle = new string[] { "", "", "" };

            string[] lineColor = new string[] { "", "", "" };
            string[] lineStyle = new string[] { "", "", "" };

            string[] spanColor = new string[] { "", "", "" };
            string[] spanStyle = new string[] { "", "", "" };

            // read setting definition
            bool isSetting = false;
            // First pass: only lines from a [setting... header up to the next bracketed line are
            // read. Each recognised key=value line replaces its array with the comma-split values.
            // For example, wordcolors=red,blue gives red for [word1] and blue for [word2].
            foreach (string coloringRule in coloringRules)
            {
                if (coloringRule.ToLower().StartsWith("[setting"))
                {
                    isSetting = true;
                }
                else if (isSetting && coloringRule.StartsWith("["))
                {
                    isSetting = false;
                }

                if (isSetting)
                {
                    if (coloringRule.ToLower().StartsWith("wordcolors="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        wordColor = str.Split(',');
                    }
                    if (coloringRule.ToLower().StartsWith("wordstyles="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        wordStyle = str.Split(',');
                    }
                    if (coloringRule.ToLower().StartsWith("linecolors="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        lineColor = str.Split(',');
                    }
                    if (coloringRule.ToLower().StartsWith("linestyles="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        lineStyle = str.Split(',');
                    }
                    if (coloringRule.ToLower().StartsWith("spancolors="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        spanColor = str.Split(',');
                    }
                    if (coloringRule.ToLower().StartsWith("spanstyles="))
                    {
                        string str = coloringRule.Substring(coloringRule.IndexOf("=") + 1);
                        spanStyle = str.Split(',');
                    }
                }
            }

            // read coloring definition
            foreach (string coloringRule in coloringRules)
            {
                // A bracketed line closes the previous section: its collected patterns are applied
                // first, and then the line becomes the new section type. The last section's
                // patterns are applied only if another bracketed line, such as [Setting], follows
                // it.
                if (coloringRule.StartsWith("["))
                {
                    // execute coloring
                    if (pattern != "")
                    {
                        // The depth comes from the single character just before ']' minus one. For
                        // example, [word2] gives index 1. That character must be a digit for
                        // int.Parse to succeed.
                        int depth = int.Parse(type.Substring(type.IndexOf("]") - 1, 1)) - 1;

                        // Section kinds other than word, line or span keep these empty values, and
                        // Coloring then returns the code unchanged.
                        string[] color = new string[] { "", "", "" };
                        string[] style = new string[] { "", "", "" };

                        // wordの場合は３つまでの色情報
                        // lineの場合は３つまでの色情報
                        // spanの場合も３つまでの色情報
                        if (type.ToLower().StartsWith("[word"))
                        {
                            color = wordColor;
                            style = wordStyle;
                        }
                        else if (type.ToLower().StartsWith("[line"))
                        {
                            color = lineColor;
                            style = lineStyle;
                        }
                        else if (type.ToLower().StartsWith("[span"))
                        {
                            color = spanColor;
                            style = spanStyle;
                        }

                        // Sections run in file order, each on the output of the ones before it, so
                        // later patterns also see the span markup already inserted.
                        code = Coloring(code, pattern, type, color[depth], style[depth]);
                    }

                    // [ ] の行を次の種類として読み込む
                    type = coloringRule.TrimEnd('\r');

                    // [Setting]行の場合はループ抜ける
                    if (type.StartsWith("[Setting]"))
                    {
                        // Rule sections must come before [Setting], because the second pass stops
                        // at that line.
                        break;
                    }

                    // -----------------------------------------
                    // reset
                    // -----------------------------------------
                    pattern = "";

                }
                else
                {
                    // Non-bracket lines build an alternation with a trailing '|'. For example,
                    // lines if and else give "if|else|", and Coloring removes the trailing bar.
                    pattern += coloringRule.TrimEnd('\r') + "|";
                }
            }

            return TextUtility.ToQuotationText(code, " ");
        }

        private static bool IsPlainFileName(string name)
        {
            return name.Length > 0
                && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

		/// <summary>
		/// Builds a regex from the collected alternation according to the section kind and replaces
		/// every match with a colored span.
		/// </summary>
		private static string Coloring(string code, string pattern, string type, string color, string fontstyle)
		{
            _color = color;
            _style = fontstyle;
            if (type.ToLower().StartsWith("[word"))
            {
                // Each alternative is wrapped in word boundaries. "if|else|" becomes
                // \bif\b|\belse\b|\b, and cutting three characters drops the final "|\b".
                pattern = "\\b" + pattern.Replace("|", "\\b|\\b");
                pattern = pattern.Substring(0, pattern.Length - 3);
                return Regex.Replace(code, pattern, new MatchEvaluator(ColoringProc));
            }
            else if (type.ToLower().StartsWith("[line"))
            {
                // Each alternative extends to the end of its line. "//|#|" becomes
                // //[^\r\n]*|#[^\r\n]*| and then loses its last '|'.
                pattern = pattern.Replace("|", "[^\\r\\n]*|");
                pattern = pattern.Substring(0, pattern.Length - 1);
                return Regex.Replace(code, pattern, new MatchEvaluator(ColoringProc));
            }
            else if(type.ToLower().StartsWith("[span"))
            {
                // A space inside an entry becomes a lazy .+?, so "BEGIN END|" becomes BEGIN.+?END.
                // Singleline lets such a span cross line breaks.
                pattern = pattern.Replace(" ", ".+?");
                pattern = pattern.Substring(0, pattern.Length - 1);
                return Regex.Replace(code, pattern, new MatchEvaluator(ColoringProc), RegexOptions.Singleline);
            }

            return code;
		}

        private static string ColoringProc(Match match)
        {
            // The style is appended after the color as given. For example, red and
            // font-weight:bold give style="color:red;font-weight:bold".
            return "<span style=\"color:" + _color + ";" + _style + "\">" + match.Value + "</span>";
        }
    }
}
