/*
 * Builds HTTP response bodies as byte arrays and supplies shared text helpers. GeneratePage looks
 * up the cached header for a page id, starts an update check, and hands off by page type to the
 * wiki, blog or board generators, which set the MIME type. Without a cached header it runs the
 * update check synchronously and answers with a no-cache template. The helpers read templates
 * relative to the working directory, make HTML fragments from text, and expand &local;
 * placeholders into the server's own base address, which is derived from HttpServerSetting.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Web;

using RinGOch.HtmlGenerators;
using RinGOch.PostProcessors;

namespace RinGOch
{
	/// <summary>
	/// <br/>HTTPの処理を返す
	/// </summary>
	public class HttpHtmlGenerator
	{
		#region accessors
		public static byte[] GenerateMenu(
			StringDictionary parameters, 
			ref string mime,
			StringDictionary response) {

			return MenuGenerator.Generate(parameters,ref mime);
		}
		#endregion

		public static byte[] GeneratePage(Guid id,
			StringDictionary parameters, 
			out string mime,
			string trace_id,
			StringDictionary response) {
			
			WebHeaderInfo header = WebCacheReader.ReadHeader(id);
			// The update check is started asynchronously and not waited on, so this request
			// renders whatever the cached header already holds.
			Interface.CheckUpdatePage.BeginInvoke(id,null,null);
			if (header != null) {
				WebPageUpdateFlag.SetFlag(id,false);
				
				switch (header.Type){
					case WebType.Wiki:

						return WikiGenerator.Generate(header,parameters,out mime,response);
									
					case WebType.Blog:

						return BlogEngine.Generate(header,parameters,out mime,trace_id,response);

					case WebType.TextOnlyBoard:
					case WebType.ImageBoard:
					case WebType.FileBoard:

						// A board request for abon.p2p that carries a guids parameter goes to the
						// res-abon processor and is answered as HTML, instead of rendering the
						// board.
						if ( parameters["_filename"] == "abon.p2p" && parameters.ContainsKey("guids") ) {
							mime = "text/html";
							return BbsProcessor.ProcessResAbon(header,parameters);
						}
						return BBSGenerator.Generate(header,parameters,out mime,trace_id,response);
					
					// An unrecognised page type yields an empty MIME type and a null body, which
					// callers must handle.
					default:
						mime = "";
						return null;					
				}			
			}else{
				// With no cached copy, Invoke blocks until the update check finishes. The reply is
				// then the nocache template, encoded with the server's HTML encoding.
				Interface.CheckUpdatePage.Invoke(id);
				mime = "text/html";
				return HttpServerSetting.HtmlEncoding.GetBytes(ReadTemplateFile(@"template\gateway\nocache.html"));
			}
		}

		//★章　以下ヘルパ編★

		/// <summary>
		/// テンプレートファイルを読み込む
		/// </summary>
		/// <param name="relative_path"></param>
		/// <returns></returns>
		public static string ReadTemplateFile(string relative_path) {

			try {
				// The path is resolved against the process's current directory, so templates are
				// found only when the process runs from the program folder.
				relative_path = Path.Combine(Environment.CurrentDirectory,relative_path);
				using (FileStream fs = new FileStream(
							relative_path,
						   FileMode.Open, FileAccess.Read, FileShare.Read)) {
					Byte[] buff = new Byte[fs.Length];
					// The whole file is read in one call and decoded as UTF-8. Any exception, such
					// as a missing file, yields an empty string, so callers cannot tell a missing
					// template from an empty one.
					fs.Read(buff, 0, buff.Length);
					return Encoding.UTF8.GetString(buff);
				}
			}catch ( Exception ) {
				return "";
			}
		}

		/// <summary>
		/// baseDir以下にあるStyleSheetを読み込む。
		/// </summary>
		/// <param name="baseDir"></param>
		/// <returns></returns>
		public static string ReadStyleSheet(string baseDir) {
			string baseCss = HttpHtmlGenerator.ReadTemplateFile(Path.Combine(baseDir,@"base.css"));
			string userCss = HttpHtmlGenerator.ReadTemplateFile(Path.Combine(baseDir,@"template\userStyle.css"));
			
			// base.css and the user stylesheet go inside one style element, in that order, so user
			// rules can override base rules. A missing file simply contributes no text.
			return "<style>\r\n" + baseCss + "\r\n" + userCss + "\r\n</style>";
			
		}
		
		//HTML上では特別な意味を持つ文字は特殊文字(参照)を用いて表さなければならない
		//現状は緩い特殊文字への置き換えを行なっている
		/// <summary>
		/// <br/>&lt;と&gt;を特殊文字に置き換える
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string ReplaceHtmlChar (string text) {
			return text.Replace("<","&lt;").Replace(">","&gt;");
		}

		/// <summary>
		/// <br/>改行をBRタグに置き換える
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public static string CrLfToBR (string text) {
			// CRLF and bare CR are first normalised to LF so that each line break becomes exactly
			// one <BR>. For example, "a\r\nb" becomes "a<BR>b", not "a<BR><BR>b".
			return text.Replace("\r\n","\n").Replace("\r","\n").Replace("\n","<BR>");
		}

		/// <summary>
		/// <br/>ローカルであることをあらわすアドレスの生成
		/// </summary>
		/// <returns></returns>
		public static string CreateLocalAddress() {
			string res = HttpServerSetting.BindAddress;

			if ( res == "" ) {

				if ( HttpServerSetting.AcceptRemote ) {
					res = "http://" + NetworkAddress.LocalAddress.ToString() + ":" + HttpServerSetting.ServerPort.ToString() + "/";
				}else {
					res = "http://127.0.0.1:" + HttpServerSetting.ServerPort.ToString() + "/";
				}	
			}else {
				if ( !res.EndsWith("/") )
					res += "/";
			}	
				return res;
		}

		/// <summary>
		/// <br/>&amp;local;の文字置換を行う
		/// </summary>
		public static string ReplaceLocalAddress(string text,bool skipEscapeLocal) {
			string adr = CreateLocalAddress();
			
			text = Regex.Replace(text, @"(&" + (skipEscapeLocal ? "" : "|&amp;") + @")local;(?<addr>[a-zA-Z0-9/_#%&+*:;~?@{}|\[\]\-=,.]*)",
				adr + "${addr}", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			
			//末尾の重複した/を取り除く
			text = text.Replace(adr + "/",adr);
			return text;
		}

		/// <summary>
		/// <br/>&amp;local;の文字置換を行う
		/// </summary>
		/// <returns></returns>
		public static string ReplaceLocalAddress (string text) {
			return HttpHtmlGenerator.ReplaceLocalAddress(text,false);
		}

		/// <summary>
		/// <br/>HTTPやpeercast://、FTPやmailのリンクをREに通してタグを生成
		/// </summary>
		/// <returns></returns>
		public static string CreateURLLink (string text) {
			return CreateURLLink(text,false);
		}

		/// <summary>
		/// <br/>HTTPやpeercast://、FTPやmailのリンクをREに通してタグを生成
		/// </summary>
		/// <returns></returns>
		public static string CreateURLLink (string text,bool replaceLocal) {
			// &local; is expanded first, so the absolute addresses it produces are turned into
			// anchors by the regex below as well.
			if ( replaceLocal )
				text = ReplaceLocalAddress(text);
			
			text = Regex.Replace(text,@"(?<link>(h?ttp(?<s>s?)://)(?!ringoch.p2p)(?<addr>[a-zA-Z0-9/_#%&+*:;~?@{}|\[\]\-=,.]+))",
				"<a target=\"_blank\" href=\"http${s}://${addr}\">${link}</a>", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			
			return P2PLinkReplacer.Replace(text);
		}
	}

}
