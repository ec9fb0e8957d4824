/*
 * Turns a line-start block of the form &amp;bstyle(&quot;style&quot;){contents}; into a div that
 * carries that inline style. Each tag line it emits starts with a NUL character.
 */
using System;
using System.Text.RegularExpressions;

namespace RinGOch.WikiEngine
{
    public class BlockStyleCreator
    {
        public static string Create(string data)
        {
            // The pattern matches the escaped forms because the text is HTML-escaped before this
            // runs. Multiline lets ^ match at any line start, and the lazy contents group crosses
            // newlines and stops at the first "};".
            data = Regex.Replace(data, @"^&amp;bstyle\(&quot;(?<style>.*?)&quot;\)\{(?<contents>(.|\n)*?)\};",
                new MatchEvaluator(MatchSyntax), RegexOptions.Multiline);
            return data;
        }

        private static string MatchSyntax(Match m)
        {
            if (m.Groups["style"].Success &&
                m.Groups["contents"].Success
                )
            {
                // Double quotes are removed from the style value before it is put inside the style
                // attribute.
                return "\0<div style=\""
                    + m.Groups["style"].Value.Replace("\"", "") + "\">\r\n"
                    + m.Groups["contents"].Value + "\r\n\0</div>";
            }
            else
            {
                return m.Value;
            }
        }
    }
}
