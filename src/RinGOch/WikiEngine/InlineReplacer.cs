/*
 * Converts the inline markup of one wiki line into HTML. ReplaceInline replaces each ~~...~~ span
 * with a marker and queues its text, then applies simple formatting keywords. For content lines it
 * also sends URLs, mail addresses, aliases, embedded #commands and [[page]] names through one
 * combined regex into MakeLink. Finally it restores the queued spans in order. The queue is
 * per-instance state. includingNames is a per-thread stack of pages being included, which stops
 * #include from recursing forever through the wiki Engine.
 */
using System;
using System.Web;
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;

using RinGOch.WikiEngine.LineData;
using RinGOch.HtmlGenerators;

//いんらいんにちょめちょめするクラス
//いんらいん：１行のみもしくはそれよりも狭い範囲のこと

namespace RinGOch.WikiEngine
{
	/// <summary>
	/// インライン部の文字置換を担うクラス。<br/>
	/// このクラスは使いまわせないので毎回生成しなおす必要がある。
	/// </summary>
	public class InlineReplacer
	{
		/// <summary>
		/// Headings get only escaping and simple keywords; link conversion runs only for Contents.
		/// </summary>
		public enum ReplaceType {
			Contents,
			Headings
		}

		/// <summary>
		/// hoge v4.1b "[[test]]" などの、ハイパーリンク化
		/// </summary>
		public const string BRACKET_NAME
			= @"(?=\[\[[^\[])\[\[([^\]]+?)(?![^\]]\]\])\]\]";

		/// <summary>
		/// Same shape as BRACKET_NAME, but the inner text must begin with '#'. For example,
		/// "[[#include(Top)]]" captures "#include(Top)".
		/// </summary>
		public const string EMBEDDED_NAME
			= @"(?=\[\[[^\[])\[\[(#[^\]]+?)(?![^\]]\]\])\]\]";

		/// <summary>
		/// Every protected span is replaced by this same private-use marker, so restoring relies
		/// only on first-in, first-out order of the escapedWords queue.
		/// </summary>
		private const string ESCAPED_WORD = "\uE000escapedWord\uE000";

		//XHTML EMBEDDING でHTMLをDBにぶち込む際に問題となる
		//"とか<とか>はエスケープされない。
		//デメリット：「\」「/」がエスケープ対象と化す

		/// <summary>
		/// hoge v2.0b "URL"
		/// </summary>
		private const string URL
			= @"(https?|ftp|news)(:\/\/[-_.!~*'()a-zA-Z0-9;\/?:\@&=+\$,%#]+)";

		/// <summary>
		/// メールアドレス。
		/// </summary>
		private const string MAIL_ADDRESS
			= @"[a-zA-Z0-9_\-\.]+@[a-zA-Z0-9_\-]+(\.[a-zA-Z0-9_\-]+)+";

		//hoge v2.0a "画像の表示用hogeえとせとら
		private const string IMAGE
			= @"^(https?|ftp|news).*?(?<image>\.gif|\.png|\.jpeg|\.jpg)?$";

		//★章　以下プロパティ編★

		private string linkTarget;

		/// <summary>
		/// Holds the texts of escaped spans between SetEscapedWords and ResetEscapedWords within
		/// one ReplaceInline call.
		/// </summary>
		private Queue escapedWords = new Queue();
		/// <summary>
		/// Each thread has its own list, and a ThreadStatic field is not initialised on other
		/// threads, which is why MakeEmbedded creates it lazily when it is null.
		/// </summary>
		[ThreadStatic]
		private static ArrayList includingNames;
		private WebPostInfo[] wikiPosts;
		private WebPostInfo wikiDisplaying;
		private WebHeaderInfo wikiHeader;
		private string _localAdrs = "";
		public bool BlogMode = false;
		public bool enableEmbedded = true;
		public bool enableStyleAttribute = true;
		public bool enableComment = true;
		public bool enableInclude = true;

		//★章　以下コンストラクタ編★
		
		public InlineReplacer(
			string linkTarget,WebHeaderInfo header, WebPostInfo[] posts, WebPostInfo disp) {
			this.linkTarget = linkTarget;
			this.wikiDisplaying = disp;
			this.wikiPosts = posts;
			this.wikiHeader = header;
			// The base address is captured once and reused for the &amp;local; and ringoch.p2p
			// rewrites in ReplaceSimpleKeyword.
			this._localAdrs = HttpHtmlGenerator.CreateLocalAddress();
		}

		//★章　以下パブリック・メソッド編★

		/// <summary>
		/// 行データをインライン置換する。<br/>
		/// 意味は文章の置換。
		/// </summary>
		/// <param name="lineData"></param>
		/// <param name="replaceType"></param>
		/// <returns></returns>
		public string ReplaceInline(ILineData lineData,ReplaceType replaceType) {

			string lineContent = lineData.GetContent();
			// Preformatted lines are returned as-is, with no markup applied.
			if (lineData is PreformatLineData) { return lineContent; }
			
			// Each "~~text~~" span (text without tildes) becomes the marker. For example,
			// "~~''x''~~" keeps its quotes instead of turning into strong.
			lineContent = Regex.Replace(lineContent,@"~{2}(?<escapedWord>[^~]+?)~{2}",
										new MatchEvaluator(SetEscapedWords));
			lineContent = ReplaceSimpleKeyword(lineContent);
			if (replaceType == ReplaceType.Contents) {
				lineContent = ReplaceLink(lineContent);
			}

			// Restoring comes last so protected text bypasses every other replacement. The text
			// goes back without its surrounding ~~.
			lineContent = Regex.Replace(lineContent,ESCAPED_WORD, new
				
				MatchEvaluator(ResetEscapedWords));
			return lineContent;
		}

		/// <summary>
		/// ~~で囲まれた部分について、その文字列をエスケープしておく。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string SetEscapedWords(Match match) {
			escapedWords.Enqueue(match.Groups["escapedWord"].Value);
			return ESCAPED_WORD;
		}

		/// <summary>
		/// ~~で囲まれた部分をもとに戻す。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string ResetEscapedWords(Match match) {
			return (string)escapedWords.Dequeue();
		}

		/// <summary>
		/// 強調・取り消し線などの簡単なキーワードを置換する。
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private string ReplaceSimpleKeyword(string input) {

			string temp = input;

			//hoge b1.0 strongとかemとかそのへんの処理
			//hoge ここで一括して置き替え処理する
			temp = Regex.Replace(temp,@"'{3}([^']+?)'{3}",@"<em>$1</em>");
			// Triple quotes are handled before double quotes. Otherwise "'''x'''" would become
			// "'<strong>x</strong>'".
			temp = Regex.Replace(temp,@"'{2}([^']+?)'{2}",@"<strong>$1</strong>");
			temp = Regex.Replace(temp,@"%{2}([^%]+?)%{2}",@"<del>$1</del>");
			temp = Regex.Replace(temp,@"_{2}([^_]+?)_{2}",@"<ins>$1</ins>");

			//hoge b0.9 &amp;br;
			temp = temp.Replace(@"&amp;br;",@"<br />");
			// A "~" at the end of a line, before CR or LF, becomes a line break.
			temp = temp.Replace("~\r","<br />\r").Replace("~\n","<br />\n");

			//hoge b0.9 &amp;date;
			temp = temp.Replace(@"&amp;date;",TextUtility.DateTimeToString(this.wikiDisplaying.Posted));

			// Keywords are matched in escaped form (&amp;size and so on), so the text is expected
			// to have had its ampersands escaped already.
			temp = FormatWikiB(temp,@"&amp;size","span","font-size:");
			temp = FormatWikiB(temp,@"&amp;color","span",@"color:");
			
			if ( enableStyleAttribute )
				temp = FormatWikiB(temp,@"&amp;style","span","");
			
			// Expands &amp;local; to the base address, collapses a doubled slash after it, and
			// maps the ringoch.p2p root to the same base.
			temp = temp.Replace("&amp;local;",this._localAdrs);
			temp = temp.Replace(this._localAdrs + "/",this._localAdrs);
			temp = temp.Replace("http://ringoch.p2p/",this._localAdrs);
			return temp;
		}

		/// <summary>
		/// Rewrites each head(arg){text}; call into an element carrying an inline style. Trace for
		/// "&amp;amp;size(3){hi};": the head is at 0, "(" at 9 and ")" at 11. The value is "3".
		/// Remove(0,13) drops everything through "{", leaving "hi};". The start tag &lt;span
		/// style="font-size:3ex"&gt; is inserted, then the first "};" is replaced by &lt;/span&gt;.
		/// </summary>
		private string FormatWikiB(string temp,string head,string ele , string para)
		{
			int i = 0;

			while ( true ) { 
				int index = temp.IndexOf(head,i);
				if ( index < 0 ) break;

				// The search resumes after this head even when no parentheses follow, so the loop
				// always advances.
				i = index + head.Length;
								
				int funcarg = temp.IndexOf("(",index);
				if ( funcarg > 0 ) {

					int funcend = temp.IndexOf(")",funcarg);
					if ( funcend > 0 ) {

						string value = temp.Substring(funcarg+1,funcend-funcarg-1);
						// Double quotes are removed because the value is placed inside a
						// double-quoted style attribute.
						value = value.Replace("\"","");
						temp = temp.Remove(index,funcend-index+2);

						

						if ( enableStyleAttribute )
							temp = temp.Insert(
								index,
								@"<" + ele + " style=" + "\"" + para +  value
								+ ((para == "font-size:" && TextUtility.IsNumeric(value) ? "ex" : "")) + "\">");
						else if ( TextUtility.IsNumeric(value) ) {
							int size = int.Parse(value);
							if ( size > 10 ) size = 10;
							temp = temp.Insert(
								index,
								@"<" + ele + " style=" + "\"" + para + size.ToString()
								+ @"ex"+ "\">");
						}else {
							temp = temp.Insert(index,@"<" + ele + ">");
						}

						// The element closes at the first "};" after its start. If there is none,
						// it closes at the end of the text.
						int endindex = temp.IndexOf(@"};",index);
						if ( endindex >= 0 )
							temp = temp.Remove(endindex,2);
						else
							endindex = temp.Length;
						
					
						temp = temp.Insert(endindex,@"</" + ele + ">");
					}
				}


			}

			return temp;
		}

		/// <summary>
		/// hoge ｈｔｔｐ補てん機能。
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private string ReplaceLink(string input) {
			string temp = input;

			// Builds one alternation of plain URL, [[name:URL]], [URL name], plain mail,
			// [[name:mail]], [mail name] and [[page]]. Each whole match is passed to MakeLink,
			// which classifies it again.
			StringBuilder pattern = new StringBuilder();
			
			//「http://」パターン
			pattern.Append(@"(");
			pattern.Append(URL);
			pattern.Append(@"|");

			//「doku[[リンク名:http://]]」パターン
			pattern.Append(@"(\[\[([^\]]+)\:" + URL + @"\]\])");
			pattern.Append(@"|");

			//「[http:// doku]」パターン
			pattern.Append(@"(\[" + URL + @"\s([^\]]+)\])");
			pattern.Append(@"|");

			//「mail」パターン
			pattern.Append(@"(" + MAIL_ADDRESS + ")");
			pattern.Append(@"|");

			//「[[リンク名:mailaddress]]」パターン
			pattern.Append(@"(\[\[([^\]]+)\:(" + MAIL_ADDRESS + @")\]\])");
			pattern.Append(@"|");

			//「[mailaddress ドキュメント]」パターン
			pattern.Append(@"(\[" + MAIL_ADDRESS + @"\s([^\]]+)\])");
			pattern.Append(@"|");

			//「リンク名」パターン
			pattern.Append(BRACKET_NAME);
			
			pattern.Append(@")");

			return Regex.Replace(temp,pattern.ToString(), new MatchEvaluator(MakeLink));
		}

		/// <summary>
		/// hoge ブラケット[[]]、urlスペースなど、リンク名からリンクへの変換をしてほしい
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakeLink(Match match) {
			// Tests run in a fixed order, and the first success decides the output.
			string temp = match.Groups[0].Value;

			//keyword first.

			//画像。
			Match imageMatch = Regex.Match(temp,IMAGE,RegexOptions.IgnoreCase);
			// IMAGE only needs a leading scheme, and its image group is optional, so every plain
			// URL match is handled here. Bracketed forms start with '[' and fall through.
			if (imageMatch.Success) {
				return MakeNormalLink(imageMatch);
			}
			
			//メール
			Match mailMatch = Regex.Match(temp,@"^(" + MAIL_ADDRESS + @")$");
			if (mailMatch.Success) {
				return MakeMailLink(mailMatch);
			}

			//[[#include()]]
			Match embeddedMatch = Regex.Match(temp,EMBEDDED_NAME);
			if ( embeddedMatch.Success ) {
				return MakeEmbedded(embeddedMatch);
			}

			//エイリアス
			Match aliasMatch =
				Regex.Match(
					temp,
					@"^\[\[(?<name>[^\]]+)\:(?<url>(https?|ftp|news)([^\]]+))\]\]$");
			if (aliasMatch.Success) {
				return MakeAliasLink(aliasMatch);
			}

			//もう一つのエイリアリス
			Match urlFirstAliasMatch =
				Regex.Match(
					temp,
					@"^\[" + @"(?<url>(https?|ftp|news)([^\]\s]+))\s(?<name>[^\]]+)\]$");
			if ( urlFirstAliasMatch.Success ) {
				return MakeAliasLink(urlFirstAliasMatch);
			}
			
			//mailリンク
			Match mailAliasMatch =
				Regex.Match(
					temp,
					@"^(\[\[(?<name>[^\]]+)\:(?<address>" + MAIL_ADDRESS + @")\]\])$");
			if ( mailAliasMatch.Success ) {
				return MakeAliasMailLink(mailAliasMatch);
			}
			
			//もう一つのmailリンク
			Match addressFirstMailAliasMatch =
				Regex.Match(
					temp,
					@"^\[(?<address>" + MAIL_ADDRESS
					+ @")\s(?<name>[^\]]+)\]$");
			if ( addressFirstMailAliasMatch.Success ) {
				return MakeAliasMailLink(addressFirstMailAliasMatch);
			}

			//ペ〜ジ
			if ( enableEmbedded ) {
				// With enableEmbedded false, [[name]] page references stay as literal text.
				Match pageMatch = Regex.Match(temp,@"^(" + BRACKET_NAME + @")$");
				if (pageMatch.Success) {
					return MakePageLink(pageMatch);
				}
			}
			// Anything no test recognises is returned unchanged.
			return temp;
		}

		/// <summary>
		/// ローカルのアドレスでないかどうか。
		/// </summary>
		/// <param name="adrs"></param>
		/// <returns></returns>
		private bool IsRemoteAddress(string adrs) {
			// The local address is rebuilt on every call from the current server settings.
			return !adrs.StartsWith(HttpHtmlGenerator.CreateLocalAddress());
		}

		/// <summary>
		/// hoge ノーマルなリンクタグを作る。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakeNormalLink(Match match) {
			// An inline image is produced only when the URL has an image extension and points to
			// this server. Other image URLs become plain text links.
			if (match.Groups["image"].Length > 0 & !this.IsRemoteAddress(match.Groups[0].Value)) {
				return "<a href=\"" + match.Groups[0].Value + "\" target=\"" + linkTarget + "\"><img src=\"" + match.Groups[0].Value + "\" border=\"0\" /></a>";
			}else {
				return "<a href=\"" + match.Groups[0].Value + "\" target=\"" + linkTarget + "\">" + match.Groups[0].Value + "</a>";
			}
		}

		/// <summary>
		/// mailto:を作る。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakeMailLink(Match match) {
			return "<a href=\"mailto:" + match.Groups[0].Value + "\">" + match.Groups[0].Value + "</a>";
		}

		private string MakeEmbedded(Match match) {
			
			string embedded = match.Groups[0].Value;
			
			// Includes another page: its body is run through Engine.Transform, and the paragraph
			// template is filled from the result. Loops are refused when the name is the displayed
			// page, a page already on this thread's include stack, or a page whose body literally
			// includes the displayed page. For example, A including B, which includes A, is caught
			// by the body check.
			if ( enableEmbedded && enableInclude && embedded.StartsWith("[[#include(") ) {
				string template = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_paragraph.html");
				string name = TextUtility.GetMiddleRangeString(embedded,"(",")");
				
				WebPostInfo reference = WikiGenerator.GetNewestWikiName(wikiPosts,wikiHeader,name,Guid.Empty);
				
				if ( reference != null ) {
					if ( includingNames == null ) includingNames = new ArrayList();
					if( name == wikiDisplaying.FileName || includingNames.Contains(reference.WikiName) || reference.Body.IndexOf("[[#include(" + wikiDisplaying.FileName + ")]]") >= 0 )
					return "#includeエラー：無限ループが発生しています。至急修正してください";
					string originalBody = reference.Body;
					
					// The displayed page is pushed before the nested transform and popped in
					// finally, so the stack stays balanced even when the transform throws.
					includingNames.Add(wikiDisplaying.WikiName);
					try {
						reference.Body = Engine.Transform(reference.Body,wikiHeader,wikiPosts,reference);
					}finally {
						includingNames.RemoveAt(includingNames.Count - 1);
					}
					template = TemplateFieldReplacer.ReplaceWikiFields(template,this.wikiHeader,reference,null);

					// reference belongs to the shared wikiPosts array, so its original body is put
					// back. The transformed body survives only inside the filled template.
					reference.Body = originalBody;
					return template;
				}else {
					// When the included page does not exist, the name is rendered like a [[name]]
					// page link, which offers an edit link.
					Match result = Regex.Match("[[" + name + "]]",@"\[\[(.+)\]\]");
					return this.MakePageLink(result);
				}
			}else
			if ( enableEmbedded && enableComment && embedded.StartsWith("[[#comments(") ) {
				string args = TextUtility.GetMiddleRangeString(embedded,"(",")"); 
				string[] argList = args.Split(',');
				string wikiname = argList[0];
				// "#comments(name,count)": when the count is omitted it defaults to "0".
				string commentCount = argList.Length > 1 ? argList[1] : "0"; 
				return CommentTransformer.Transform(wikiname,commentCount,this.wikiHeader,this.wikiDisplaying,this.wikiPosts);

			}else
			if ( enableEmbedded && embedded.StartsWith("[[#edit(") ) {
				string title = "";
				string name = "";
				// Accepts both ("title","name") and (title,name). The title becomes the edit.p2p
				// target and tooltip; the name is the visible text.
				if ( embedded.IndexOf("\"") >= 0 ) {
					title = TextUtility.GetMiddleRangeString(embedded,"(\"","\",\"");
					name = TextUtility.GetMiddleRangeString(embedded,"\",\"","\")");
				}else {
					title = TextUtility.GetMiddleRangeString(embedded,"(",",");
					name = TextUtility.GetMiddleRangeString(embedded,",",")");	
				}
				return @"<a title=" + "\"" + HttpUtility.HtmlEncode(title) + @"を編集"
				+ "\"" +	" href=\"" + "edit.p2p?name=" + HttpUtility.UrlEncode(title)
					+ "\">" + HttpUtility.HtmlEncode(name) + "</a>";
			}else
			if ( embedded.StartsWith("[[#img(") ) {
				
				// Attachments are looked up under the key "\0" + page name + ":\0" + file. When
				// one is found, src is the attachment post's GUID, a backslash and the file name.
				// Otherwise the file text is used as src directly.
				string para = TextUtility.GetMiddleRangeString(embedded,"(",")]").Replace("\"","");
				
				if ( enableEmbedded ) {
					WebPostInfo found 
						= WikiGenerator.GetNewestWikiName(
			this.wikiPosts,this.wikiHeader,"\0" + this.wikiDisplaying.WikiName + ":\0" + para,Guid.Empty);
					
					if( found != null ) {
						return "<img src=\"" + found.GUID.ToString()
							+ "\\" + para + "\" />";
					}else {
						return "<img src=\"" + para + "\" />";
					}
				}else
				if ( BlogMode ) {
					// In blog mode, only the file name is kept and URL-encoded under /files/,
					// behind the local address and the header GUID.
					para = @"/files/" + HttpUtility.UrlEncode(System.IO.Path.GetFileName(para));
					return "<img src=\"" + _localAdrs
						+ "" + this.wikiHeader.GUID.ToString() + para
						+ "\" />";
				}

				return "<img src=\"" + para + "\" />";
			}else
			if ( embedded.StartsWith("[[#ref(") ) {

				string para =TextUtility.GetMiddleRangeString(embedded,"(",")]").Replace("\"","");
				
				if ( enableEmbedded ) {
		
					WebPostInfo found
						= WikiGenerator.GetNewestWikiName(
							this.wikiPosts,this.wikiHeader,"\0" + this.wikiDisplaying.WikiName + ":\0" + para,Guid.Empty);
					
					if( found != null ) {
						return "<a href=\"" + found.GUID.ToString()
							+ "\\" + para + "\">"
							+ HttpUtility.HtmlEncode(para) + "</a>";
					}else {
						return embedded;
					}
				}else
				if ( BlogMode ) {
					para = @"/files/" + HttpUtility.UrlEncode(System.IO.Path.GetFileName(para));
					return "<a href=\"" + _localAdrs
						+ "" + this.wikiHeader.GUID.ToString()
						+ para + "\">"
						+ HttpUtility.HtmlEncode(System.IO.Path.GetFileName(para)) + "</a>";
				}
				
				// Only http, https, ftp or news URLs, or paths without a scheme, are linked. For
				// example, "mailto:x" returns the markup unchanged.
				if ( !Regex.IsMatch(para,@"^((https?|ftp|news):|[^:/?#]*([/?#]|$))",RegexOptions.IgnoreCase) )
					return embedded;
				return "<a href=\"" + para
					+ "\">"
					+ HttpUtility.HtmlEncode(System.IO.Path.GetFileName(para)) + "</a>";
			}else
			if ( enableEmbedded && embedded.StartsWith("[[#newest(") ) {

				string num = TextUtility.GetMiddleRangeString(embedded,"(",")");
				// A non-numeric count yields empty output.
				if ( !TextUtility.IsNumeric(num) )
					return "";

				int numCount = int.Parse(num);
				int appearCount = 0;
				bool startedTableGenerating = false;
				
				StringBuilder sb = new StringBuilder();
				
				string template = HttpHtmlGenerator.ReadTemplateFile(@"template\wiki\wiki_newest.html");
				
				// The template is split by its BEGIN/END LOOP markers into a header, a per-entry
				// part and a footer. The header is repeated for each date group.
				string beforeLoop = template.Substring(0,template.IndexOf("<!--BEGIN LOOP-->"));
				string loop
					= TextUtility.GetMiddleRangeString(template,"<!--BEGIN LOOP-->","<!--END LOOP-->");
				string afterLoop	= template.Substring(template.IndexOf("<!--END LOOP-->") + "<!--END LOOP-->".Length);
				
				//まず並び替え。
				WebPostInfo[] clonedWikiPosts = (WebPostInfo[])this.wikiPosts.Clone();
				Array.Sort(clonedWikiPosts,new WebPostInfoComparer());
				Array.Reverse(clonedWikiPosts);
				
				ArrayList alreadyExistWikiName = new ArrayList();

				DateTime beforeDate = DateTime.MinValue;

				for (int j = 0;j < clonedWikiPosts.Length;j++) {						
					WebPostInfo current = clonedWikiPosts[j];
					// Only the first post seen for each WikiName counts. Names starting with "\0"
					// (attachments) are marked as seen but never listed.
					if ( !alreadyExistWikiName.Contains(current.WikiName) ) {
						alreadyExistWikiName.Add(current.WikiName);
						
						if ( !current.WikiName.StartsWith("\0", StringComparison.Ordinal) ) {
						
							// Each new calendar date closes the previous group and opens a new
							// one, with the date in yyyy-MM-dd form.
							if ( !current.Posted.Date.Equals(beforeDate) ) {
								if ( startedTableGenerating ) sb.Append(afterLoop);
								sb.Append(beforeLoop.Replace("%_newest_date%",current.Posted.ToString("yyyy-MM-dd")));
								startedTableGenerating = true;
								beforeDate = current.Posted.Date;
							}
							sb.Append(TemplateFieldReplacer.ReplaceWikiFields(loop,wikiHeader,current,null));
							appearCount++;
						}
					}
					// The check runs only after an entry is added, so a count of 0 is never
					// reached and every page is listed.
					if ( numCount == appearCount ) {
						if ( startedTableGenerating ) sb.Append(afterLoop);
						startedTableGenerating = false;
						break;
					}
				}
				
				// Closes the last group when the posts run out before the count is reached.
				if ( startedTableGenerating ) sb.Append(afterLoop);

				return sb.ToString();

			}
			return embedded;
		}

		/// <summary>
		/// hoge [[リンク名:]]で括られたリンクタグを作る。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakeAliasLink(Match match) {
			Match secondResult =
				Regex.Match(match.Groups["name"].Value,IMAGE);
			// When the alias name is itself an image URL, the image is shown as the link content.
			if ( secondResult.Success ) {
				return "<a href=\"" + match.Groups["url"].Value + "\" target=\"" + linkTarget + "\"><img src=\"" + match.Groups["name"].Value + "\" border=\"0\" /></a>";
			}else {
				return "<a href=\"" + match.Groups["url"].Value + "\" target=\"" + linkTarget + "\">" + match.Groups["name"].Value + "</a>";
			}
		}

		/// <summary>
		/// hoge [[リンク名:mailaddress]]で括られたリンクタグを作る。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakeAliasMailLink(Match match) {
			return "<a href=\"mailto:" + match.Groups["address"].Value + "\">" + match.Groups["name"].Value + "</a>";
		}

		/// <summary>
		/// hoge ページへのリンクを作る。
		/// </summary>
		/// <param name="match"></param>
		/// <returns></returns>
		private string MakePageLink(Match match) {
			//keyword last but not least.

			//[[と]]がついてる。
			string label = this.UnReplaceSpecialChars(StripBracket(match.Groups[0].Value));
			string pageName = label;
			
			//「wiki>ユーザーマニュアル」みたいにしたら表示wiki ファイル名ユーザーマニュアル
			if ( label.IndexOf(">") > 0 ) {

				pageName = label.Substring(label.IndexOf(">") + 1);
				label = label.Substring(0,label.IndexOf(">"));
			}

			// A page exists when some post's FileName matches exactly. Existing pages get a
			// wiki.p2p link; missing ones get the label plus a "?" edit link.
			bool exist = false;
			foreach ( WebPostInfo wpi in this.wikiPosts )
				if ( wpi.FileName == pageName ) {exist = true;break;
			}

			if ( exist ) {

				return "<a href=\"wiki.p2p?name=" + HttpUtility.UrlEncode(pageName) + "\">" + HttpUtility.HtmlEncode(label) + "</a>";
			}else {
				return HttpUtility.HtmlEncode(label) + "<a title=\"このページを編集します。\" href=\"edit.p2p?name=" + HttpUtility.UrlEncode(pageName) + "\">" + "?" + "</a>";
			}
		}
		
		/// <summary>
		/// [[]]を取る。
		/// </summary>
		/// <param name="bracketName"></param>
		/// <returns></returns>
		private string StripBracket(string bracketName) {
			string temp = bracketName;

			//cut [[~~~]]
			temp = Regex.Replace(temp,@"^\[\[(.*)\]\]$","$1");
			return temp;
		}

		/// <summary>
		/// 先ほどエスケープした&とかを元に戻す。
		/// </summary>
		/// <param name="input"></param>
		/// <returns></returns>
		private string UnReplaceSpecialChars(string input) {
			string temp = input;
			temp = Regex.Replace(temp,@"&amp;",@"&");
			temp = Regex.Replace(temp,@"&quot;",@"""");
			temp = Regex.Replace(temp,@"&lt;",@"<");
			temp = Regex.Replace(temp,@"&gt;",@">");
			return temp;
		}

		/// <summary>
		/// Drops queued escaped spans that were not restored, for example after a replacement step
		/// threw between queueing and restoring.
		/// </summary>
		public void ClearState() {
			escapedWords.Clear();
		}
	}
}
