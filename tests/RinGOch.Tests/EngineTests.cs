using System;
using System.Linq;
using System.Threading.Tasks;
using RinGOch;
using RinGOch.HtmlGenerators;
using RinGOch.WikiEngine;
using Xunit;

namespace RinGOch.Tests
{
	public class EngineTests
	{
		[Fact]
		public void TransformTurnsEachWikiLineIntoItsHtml()
		{
			string text = "*Head\n-item1\n--item2\n+one\n:term|desc\n,a,b\n>quote\n pre <x>\nCENTER:mid\n----\npara1\npara2\n\npara3\n";
			var header = new WebHeaderInfo(Guid.NewGuid(), WebType.Wiki, "t", "雑談", null, DateTime.Now, DateTime.Now, 1, 0, null);
			var post = new WebPostInfo("", text, DateTime.Now, Guid.NewGuid(), null, null, "FrontPage", null);

			string html = Engine.Transform(text, header, new[] { post }, post).Replace("\r\n", "\n");

			Assert.Contains("<h2>Head</h2>", html);
			Assert.Contains("<ul>\n<li class=\"li1\">item1</li>\n<ul>\n<li class=\"li2\">item2</li>\n</ul>\n</ul>", html);
			Assert.Contains("<ol>\n<li>one</li>\n</ol>", html);
			Assert.Contains("<dl>\n<dt>term</dt><dd>desc</dd>\n</dl>", html);
			Assert.Contains("<table>\n<tr><td>a</td><td>b</td></tr>\n</table>", html);
			Assert.Contains("<blockquote>\nquote<br />\n</blockquote>", html);
			Assert.Contains("<pre>\npre &lt;x&gt;\n</pre>", html);
			Assert.Contains("<div class=\"arrange_center\">\nmid\n</div>", html);
			Assert.Contains("<hr />", html);
			Assert.Contains("<p>\npara1\npara2\n</p>\n<p>\npara3\n</p>", html);
		}

		[Fact]
		public void IncludesImagesEscapesAndCodeBlocksRenderAndEnd()
		{
			var header = new WebHeaderInfo(Guid.NewGuid(), WebType.Wiki, "t", "雑談", null, DateTime.Now, DateTime.Now, 1, 0, null);
			Func<string, string, WebPostInfo> page = (name, body) => new WebPostInfo("", body, DateTime.Now, Guid.NewGuid(), null, null, name, null);
			WebPostInfo a = page("A", "[[#include(B)]]");
			WebPostInfo[] posts = { a, page("B", "[[#include(C)]]"), page("C", "[[#include(A)]]") };
			Func<string, string> html = text => Engine.Transform(text, header, posts, a);

			Assert.Contains("無限ループ", html(a.Body));
			Assert.Contains("<img src=\"a.png\" />", html("[[#img(a.png)]]"));
			Assert.Contains("docs or ''x''", html("see http://example.com/~~docs~~ or ~~''x''~~"));
			// 閉じられないcodeタグは待たずに終わる
			Assert.True(Task.Run(() => html("<code lang=\"csharp\">\n" + new string(' ', 60) + "int x;")).Wait(10000));
		}

		[Fact]
		public void RegetPostRangePicksTheAskedPosts()
		{
			var posts = new[] { "11111111", "aaaaaaaa", "22222222", "33333333" }
				.Select(g => new WebPostInfo("", g, DateTime.Now, new Guid(g + "-0000-0000-0000-000000000000"), null, null, "", null))
				.ToArray();
			Func<string, string> pick = para => string.Join(" ", BBSGenerator.RegetPostRange(para, posts).Select(p => p.Body));

			Assert.Equal("22222222 33333333", pick("l2"));
			Assert.Equal("aaaaaaaa 22222222", pick("2-3"));
			Assert.Equal("aaaaaaaa 22222222 33333333", pick("2-"));
			Assert.Equal("aaaaaaaa", pick(TextUtility.GuidToResID(posts[1].GUID)));
			Assert.Equal("11111111 22222222", pick("1,3"));
			Assert.Equal("", pick("9-20"));
		}
	}
}
