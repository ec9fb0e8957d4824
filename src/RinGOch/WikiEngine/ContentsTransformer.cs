/*
 * Converts wiki text to HTML. The text is first HTML-escaped, code blocks are colored and bstyle
 * blocks become divs. Each line is then classified by LineDataFactory and written as the open tag
 * its type computes against the previous line, followed by its inline-replaced content. Close tags
 * are computed against the following line. The InlineReplacer is created once per instance, and
 * its state is cleared after every Transform, whether it succeeds or fails.
 */
using System;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using RinGOch.WikiEngine.LineData.Chains;
using RinGOch.WikiEngine.LineData;

namespace RinGOch.WikiEngine
{
	/// <summary>
	/// textのWiki形式をHTML形式に変換するクラス。
	/// </summary>
	public class ContentsTransformer : IWikiTransformer
	{
		public InlineReplacer replacer;

		public ContentsTransformer(WebHeaderInfo header, WebPostInfo[] posts,
			WebPostInfo disp, string linkTarget )
		{
            replacer = new InlineReplacer( linkTarget, header, posts, disp );
        }

		public string Transform( string contents )
		{
            try {
                StringBuilder sb = new StringBuilder();
                StringBuilder idsb = new StringBuilder();

                // Escaping must come first, because CodeTagReplacer and BlockStyleCreator match
                // the escaped forms &lt;, &quot; and &amp;.
                contents = ReplaceSpecialChars( contents );

                // <code ...> と </code>の間の制御文字を変換させないようにする下ごしらえ
                contents = CodeTagReplacer.Transform( contents );
                // bstyleをdivブロックに置き換え、\0 を仕込んでおく
                contents = BlockStyleCreator.Create(contents);

                LineDataFactory lineDataFactory = new LineDataFactory();
                // The line data made from null serves as the neighbour before the first line, so
                // the first open tag is computed against it.
                ILineData previous = lineDataFactory.Create( null );
                using (StringReader sr = new StringReader(
                    contents))
                {
                    string line = null;
                    bool prevEmptyLine = false;
                    for (; ; )
                    {
                        line = sr.ReadLine();
                        if (line == null) break;

                        ILineData lineData = lineDataFactory.Create(line);
                        // After a line that produced no content, its close tag is skipped, because
                        // its open tag was never written.
                        if (!prevEmptyLine)
                        {
                            sb.Append(previous.GetCloseTag(lineData));
                        }

                        string retContents = replacer.ReplaceInline(lineData, InlineReplacer.ReplaceType.Contents);

                        // A "----" line has empty content but must still produce its <hr />, so it
                        // is written too.
                        if (retContents.Length > 0 ||
                            lineData.Keyword == "----")
                        {
                            sb.Append(lineData.GetOpenTag(previous));
                            sb.Append(retContents);
                            prevEmptyLine = false;
                        }
                        else
                        {
                            prevEmptyLine = true;
                        }

                        idsb.Append(lineData.GetHeading());

                        previous = lineData;
                    }
                    // Closing the last line against a fresh null-based neighbour ends any open
                    // block or nested list.
                    sb.Append(previous.GetCloseTag(lineDataFactory.Create(null)));

                    return sb.ToString();
                }
            } catch ( Exception e ) {
                // Any failure is rethrown as a general exception, with the cause kept as the inner
                // exception.
                throw new Exception( "内容のHTML変換に失敗しました。", e );
            } finally {
                replacer.ClearState();
            }
		}

        /// <summary>
        /// '&amp;' is replaced first, so the entities made by the later replacements are not
        /// escaped again. For example, &lt; becomes &amp;lt; and not &amp;amp;lt;.
        /// </summary>
        public static string ReplaceSpecialChars(string input)
        {
            return input
                .Replace("&", "&amp;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        private string KeyReplacer(Match m)
        {
            return m.Groups["keyword"].Value + m.Groups["content"].Value.Replace(">", "&gt;");
        }

	}
}
