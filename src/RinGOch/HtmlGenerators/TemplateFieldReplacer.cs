/*
 * Fills %-delimited placeholders in HTML templates with header, post, wiki, gateway and board
 * data, all through ReplaceField. Each Replace* method chains ReplaceField calls over one string,
 * so later replacements also run over text inserted by earlier ones, and the order of calls
 * decides which value a token receives. ReplaceWikiFields and ReplaceBbsFields build on
 * ReplaceCommonHeaderFields and ReplaceCommonPostFields, which return the template unchanged when
 * given null. ReplaceBbsFields and CreateWikiHierarchicalLink write to the passed WebPostInfo: the
 * first restores Name and Body afterwards, the second leaves FileName shortened.
 */
using System;
using System.Collections;
using System.Text;
using System.Web;
using RinGOch.WikiEngine;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// テンプレートの変数を置換するクラス
	/// </summary>
	public class TemplateFieldReplacer
	{
		/// <summary>
		/// ヘッダ情報の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="info">使用するヘッダ情報</param>
		/// <returns>置換済みテンプレート</returns>
		public static string ReplaceCommonHeaderFields(string template, WebHeaderInfo info)
		{
			// With no header, every header token stays in the text untouched.
			if (info == null)
				return template;
			
			template = ReplaceField(template, "%_title%", info.Title);
			template = ReplaceField(template, "%_guid%", info.GUID.ToString());
			template = ReplaceField(template, "%_total_posts%", info.Posts.ToString());
			template = ReplaceField(template, "%_total_byte_size%", info.Size.ToString());
			template = ReplaceField(template, "%_total_size%", TextUtility.SizeToString(info.Size));
			template = ReplaceField(template, "%_date_update%", TextUtility.DateTimeToString(info.Update));
			// Quoting ':' keeps it from being swapped for the culture's time separator; zzz
			// appends the UTC offset in the form +hh:mm.
			template = ReplaceField(template, "%_date_update_iso%", info.Update.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm':'sszzz"));
			template = ReplaceField(template, "%_date_mgr_update%", TextUtility.DateTimeToString(info.Created));
			template = ReplaceField(template, "%_type%", WebTypeToString.ToString(info.Type));
			template = ReplaceField(template, "%_category%", info.Category);
			template = ReplaceField(template, "%_hash%", TextUtility.ByteArrayToString(info.Hash));
			
			return template;
		}

		/// <summary>
		/// ポスト情報の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="post">使用するポスト情報</param>
		/// <returns>置換済みテンプレート</returns>
		public static string ReplaceCommonPostFields(string template, WebPostInfo post)
		{
			if (post == null)
				return template;
			
			template = ReplaceField(template, "%_post_name%", post.Name);
			template = ReplaceField(template, "%_post_date%", TextUtility.DateTimeToString(post.Posted));
			template = ReplaceField(template, "%_post_guid%", post.GUID.ToString());			
			
			// Trip bytes are read as ASCII text and passed to TextUtility.XmlToTrip; with no trip
			// the token is blanked rather than left in the page.
			if (post.Trip != null)
				template = ReplaceField(template, "%_post_short_trip%", TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip)));
			else
				template = ReplaceField(template, "%_post_short_trip%", string.Empty);
			
			template = ReplaceField(template, "%_post_filename%", post.FileName);
			// Without attached data the filesize token is not replaced and stays in the output.
			if (post.Data != null)
				template = ReplaceField(template, "%_post_filesize%", TextUtility.SizeToString(post.Data.Length));
			
			// %_post_body% is not in ReplaceField's encode-only list, so its bare form receives
			// Body exactly as given, and callers must prepare the markup themselves (see
			// ReplaceBbsFields).
			template = ReplaceField(template, "%_post_body%", post.Body);
			
			return template;
		}
		
		/// <summary>
		/// 指定されたテンプレート中のフィールドを置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="field">置換対象のフィールド変数</param>
		/// <param name="newText">置換後の文字列<</param>
		/// <returns>置換済みテンプレート</returns>
		public static string ReplaceField(string template, string field, string newText)
		{
			// The server's configured HtmlEncoding is used only for the &-prefixed, URL-encoded
			// form.
			return ReplaceField(template, field, newText, HttpServerSetting.HtmlEncoding);
		}
				
		/// <summary>
		/// 指定されたテンプレート中のフィールドを置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="field">置換対象のフィールド変数</param>
		/// <param name="newText">置換後の文字列<</param>
		/// <param name="encoding">エンコードに使用する文字コード</param>
		/// <returns>置換済みテンプレート</returns>
		public static string ReplaceField(string template, string field, string newText, Encoding encoding)
		{
			// The character before the token picks the encoding and is consumed: newText "a b<c"
			// turns "&%_title%" into "a+b%3cc" and "<%_title%" into "a b&lt;c".
			string result = template.Replace("&" + field, HttpUtility.UrlEncode(newText, encoding))
									.Replace("<" + field, HttpUtility.HtmlEncode(newText));
			
			// For the listed fields only the prefixed forms are substituted and a bare token is
			// returned untouched; for any other field the bare token gets newText unencoded, after
			// the prefixed forms have already been consumed.
			switch (field)
			{
				// HTML要素中で使われるためにエンコードされる必要のあるフィールド
				case "%_title%":
				case "%_category%":
				case "%_post_name%":
				case "%_post_filename%":
				case "%title%":
				case "%blog_entry_name%":
				case "%blog_entry_title%":
				case "%blog_file_filename%":
				case "%blog_comm_form_title%":
				case "%blog_comm_text%":
				case "%blog_comm_name%":
				case "%blog_comm_title%":
				case "%blog_track_blogname%":
				case "%blog_track_quotation%":
				case "%blog_track_title%":
				case "%blog_track_entry%":
				case "%_wikiname%":
				case "%search%":
					return result;

				default:
					return result.Replace(field, newText);
			}
		}
		
		/// <summary>
		/// Wikiページ用の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="info">表示しているWikiサーバに対応するヘッダ情報データ</param>
		/// <param name="post">表示しているWikiページに対応するポスト情報データ</param>
		/// <param name="posts">表示しているWikiサーバに登録されている全てのポスト情報データ</param>
		public static string ReplaceWikiFields(string template, WebHeaderInfo info, WebPostInfo post, WebPostInfo[] posts)
		{
			// Delegates with checkSign false, so no signature is verified.
			return ReplaceWikiFields(template, info, post, posts, false);
		}
		
		/// <summary>
		/// Wikiページ用の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="info">表示しているWikiサーバに対応するヘッダ情報データ</param>
		/// <param name="post">表示しているWikiページに対応するポスト情報データ</param>
		/// <param name="posts">表示しているWikiサーバに登録されている全てのポスト情報データ</param>
		/// <param name="checkSign">Falseの時、署名を<b>確認しない</b></param>
		public static string ReplaceWikiFields(string template, WebHeaderInfo info, WebPostInfo post, WebPostInfo[] posts, bool checkSign)
		{
			// The worker receives checkSign by ref, but this is a local copy, so the caller never
			// sees the change.
			return ReplaceWikiFields(template, info, post, posts, ref checkSign);
		}
		
		public static string ReplaceWikiFields(string template, WebHeaderInfo info, WebPostInfo post, WebPostInfo[] posts, ref bool checkSign)
		{
			// Header tokens are replaced before the menubar is inserted, so header tokens inside
			// the MenuBar page's HTML stay literal, while post tokens in it are still filled in
			// below.
			string result = ReplaceCommonHeaderFields(template, info);

			if (posts != null)
			{
				result = ReplaceField(result, "%_wiki_menubar%", GetWikiMenubar(info, post, posts));
			}

			if (post != null)
			{
				string nameTrip = string.Empty;
				if (post.Trip != null)
				{
					// The condition reduces to !checkSign || IsEffectiveSignature(), so
					// verification runs only when checkSign is true. On success, or when no check
					// was asked for, checkSign is set to false for the ref caller; a failed check
					// leaves it true and labels the trip 認証失敗.
					if (!checkSign || (checkSign && post.IsEffectiveSignature())) {
						// Every ◆ is stripped from the name so the only one left separates name
						// and trip: name "A◆B" becomes "AB◆" followed by the XmlToTrip text.
						nameTrip = post.Name.Replace("◆", "") + "◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
						// A trip byte-equal to the header's trip gets the (ロック中) suffix.
						if (ByteArrayComparer.Compare(post.Trip, info.Trip) == 0)
							nameTrip += "(ロック中)";
						checkSign = false;
					}
					else {
						nameTrip = post.Name.Replace("◆", "") + "◆認証失敗：" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip));
					}
				}
				else {
					nameTrip = post.Name.Replace("◆", "");
				}
				
				// CreateWikiHierarchicalLink may shorten post.FileName, and it runs before
				// ReplaceCommonPostFields, so %_post_filename% receives the shortened name.
				result = ReplaceField(result, "%_wiki_hierarchical_link%", CreateWikiHierarchicalLink(info, post));
				result = ReplaceField(result, "%_wikiname%", post.WikiName);
				result = ReplaceField(result, "%_wiki_nametrip%", nameTrip);
				result = ReplaceCommonPostFields(result, post);
				return result;
			}

			return result;
		}
		
		/// <summary>
		/// 階層型のハイパーリンクを生成する
		/// </summary>
		/// <param name="info">表示しているWikiサーバに対応するヘッダ情報データ</param>
		/// <param name="post">表示しているWikiページに対応するポスト情報データ</param>
		/// <returns>階層型のハイパーリンク</returns>
		private static string CreateWikiHierarchicalLink(WebHeaderInfo info, WebPostInfo post)
		{
			string wikiName = post.WikiName;
			StringBuilder builder = new StringBuilder();
			
			// If FileName begins with the header title and a slash, that prefix is cut off
			// post.FileName, changing the caller's object, and a root link to wiki.p2p is emitted
			// first.
			if (post.FileName.StartsWith(info.Title + "/"))
			{
				post.FileName = post.FileName.Substring(info.Title.Length + 1);
				builder.Append("<a href=\"wiki.p2p\">" + info.Title + "</a>/");
			}
			
			// Each segment links to its full path so far: WikiName "A/B" yields name=A and then
			// name=A%2fB, because subName accumulates each URL-encoded segment plus slash.
			string[] names = wikiName.Split('/');
			string subName = "";
			foreach (string name in names)
			{
				builder.Append("<a href=\"wiki.p2p?name=" + subName + HttpUtility.UrlEncode(name) + "\">" + HttpUtility.HtmlEncode(name) + "</a>/");
				subName += HttpUtility.UrlEncode(name + "/");
			}
			// Drops the slash that follows the last link.
			if (builder.Length > 0)
				builder.Remove(builder.Length - 1, 1);
			else
				builder.Append(post.WikiName);

			return builder.ToString();
		}
		
		public static string GetWikiMenubar(WebHeaderInfo info, WebPostInfo post, WebPostInfo[] posts)
		{
			// Uses the post found by GetNewestWikiName for MenuBar; with none the token becomes
			// empty.
			WebPostInfo menuBar = WikiGenerator.GetNewestWikiName(posts, info, "MenuBar", Guid.Empty);
			if (menuBar == null)
				return "";

			StringBuilder builder = new StringBuilder();
			builder.Append("<div class=\"menubar\">");
			// The engine's output goes in as raw HTML, because %_wiki_menubar% is not in
			// ReplaceField's encode-only list.
			builder.Append(Engine.Transform(menuBar.Body, info, posts, menuBar));
			builder.Append("</div>");

			return builder.ToString();
		}
		
		/// <summary>
		/// ゲートウェイページ用の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="info">表示しているWebサーバに対応するヘッダ情報データ</param>
		/// <param name="pageStatus">ページリストの名称</param>
		/// <param name="pageIndex">ページ番号</param>
		public static string ReplaceGatewayFields(string template, WebHeaderInfo info, string pageStatus, int pageIndex)
		{
			string result = template;
			
			// Plain Replace rather than ReplaceField: pageIndex 3 gives "1", 4 gives "0", and a
			// negative index gives "-1" under C#'s remainder rule.
			result = result.Replace("%_gateway_mod2%", (pageIndex % 2).ToString());
			
			// Without a header, the pagestatus and header tokens stay in the output, but the page
			// index is still filled.
			if (info != null)
			{
				result = ReplaceField(result, "%_gateway_pagestatus%", pageStatus);
				result = ReplaceCommonHeaderFields(result, info);
			}
			
			return ReplaceField(result, "%_gateway_pageindex%", pageIndex.ToString());
		}
		
		/// <summary>
		/// 掲示板ページ用の変数を置換する
		/// </summary>
		/// <param name="template">元になるテンプレート</param>
		/// <param name="info">表示しているWebサーバに対応するヘッダ情報データ</param>
		/// <param name="post">表示しているポストに対応するポスト情報データ</param>
		/// <param name="signOK">確認し終えた署名がちゃんと認証されているか否か</param>
		/// <param name="thumUri">サムネイル画像へのURL</param>
		/// <param name="postIndex">ポスト番号</param>
		/// <param name="uploader">アップローダの名前</param>
		/// <param name="tripList">署名の改竄を行おうとした人のトリップのリスト</param>
		/// <returns>置換済みテンプレート</returns>
		public static string ReplaceBbsFields(string template, WebHeaderInfo info, WebPostInfo post, bool signOK, string thumUri, int postIndex, string uploader, string tripList)
		{
			String result = template;

			if (info != null)
			{
				// An empty uploader leaves %_bbs_uploader% untouched; otherwise it is shown only
				// for ImageBoard and FileBoard headers and blanked for other types.
				if (uploader != "")
				{
					if (info.Type == WebType.ImageBoard || info.Type == WebType.FileBoard)
						result = ReplaceField(result, "%_bbs_uploader%", uploader);
					else
						result = ReplaceField(result, "%_bbs_uploader%", "");
				}

				// An empty trip list likewise leaves %_bbs_triplist% in the text.
				if (tripList != "")
				{
					result = ReplaceField(result, "%_bbs_triplist%", tripList);
				}

				result = ReplaceCommonHeaderFields(result, info);
			}

			if (post != null)
			{
				result = ReplaceField(result, "%_bbs_short_guid%", TextUtility.GuidToResID(post.GUID));
				result = ReplaceField(result, "%_bbs_thumbnail%", thumUri);
				result = ReplaceField(result, "%_bbs_post_index%", postIndex.ToString());

				// The trip span is built as markup and inserted with plain Replace, so prefixed
				// forms of this token get no encoding; signOK picks the signOK or signError class.
				if (post.Trip != null)
				{
					if (signOK)
						result = result.Replace("%_bbs_short_trip%", "<span class=\"signOK\">◆" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip)) + "</span>");
					else
						result = result.Replace("%_bbs_short_trip%", "<span class=\"signError\">◆認証エラー (" + TextUtility.XmlToTrip(Encoding.ASCII.GetString(post.Trip)) + ")</span>");
				}
				else
					result = result.Replace("%_bbs_short_trip%", "");

				// Name and Body hold display values only while ReplaceCommonPostFields runs and
				// are then restored, so the caller's post keeps its stored text.
				string oriName = post.Name;
				string oriBody = post.Body;
				post.Name = post.Name.Replace("◆", "");
				post.Body = HttpUtility.HtmlEncode(post.Body);
				post.Body = HttpHtmlGenerator.CreateURLLink(post.Body, true);
				// \r\n is folded first so a CRLF yields one <br> rather than two: "a\r\nb\rc"
				// becomes "a<br>b<br>c".
				post.Body = post.Body.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "<br>");
				result = ReplaceCommonPostFields(result, post);
				post.Name = oriName;
				post.Body = oriBody;
			}
			
			// In public mode the thumbnail directory token becomes empty; otherwise backslashes in
			// the path become forward slashes.
			if (HttpServerSetting.PublicMode)	
				result = ReplaceField(result, "%_bbs_dir_thumb%", "");
			else	
				result = ReplaceField(result, "%_bbs_dir_thumb%", BBSGenerator.ThumbnailDirectory.Replace("\\", "/"));

			return result;
		}
		
		public static string GenerateCategoryList(string selected)
		{
			StringBuilder builder = new StringBuilder();
			
			foreach (string category in WebCategories.Categories)
				builder.Append("<option" + (category == selected ? " selected" : "") + ">" + category + "</option>");

			return builder.ToString();
		}
	}
}
