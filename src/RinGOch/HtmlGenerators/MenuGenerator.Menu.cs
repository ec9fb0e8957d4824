/*
 * Builds the gateway menu page by filling %CATEGORIES% in template\gateway\menu.html with one
 * list.html link per category.
 */
using System.Collections.Specialized;
using System.Text;

namespace RinGOch.HtmlGenerators
{
	public partial class MenuGenerator
	{
		#region メニューページ
		private static byte[] WebMenuPage(StringDictionary param)
		{
			string temp=HttpHtmlGenerator.ReadTemplateFile(
				@"template\gateway\menu.html");

			//カテゴリごとのリンク
			var cates=new StringBuilder();
			foreach(string cate in WebCategories.Categories)
			{
				// Each category is URL-encoded in the page's own encoding for the query and
				// HTML-encoded for the visible text.
				cates.Append("<li><a href=\"list.html?cate=" +
					HttpUtility.UrlEncode(cate,HttpServerSetting.HtmlEncoding) + "\">" +
					HttpUtility.HtmlEncode(cate) + "</a></li>\r\n");
			}
			temp=temp.Replace("%CATEGORIES%",cates.ToString());

			return HttpServerSetting.HtmlEncoding.GetBytes(temp);
		}
		#endregion
	}
}
