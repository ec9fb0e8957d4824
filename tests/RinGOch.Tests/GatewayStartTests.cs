using System;
using System.IO;
using Xunit;

namespace RinGOch.Tests
{
	// index, page creation
	[Collection("gateway")]
	public class GatewayStartTests
	{
		GatewayFixture gw;

		public GatewayStartTests(GatewayFixture gw)
		{
			this.gw = gw;
		}

		[Theory]
		[InlineData("/")]
		[InlineData("/index.html")]
		public void IndexIsServed(string path)
		{
			Response r = gw.Get(path);
			Assert.Equal(200, r.Status);
			Assert.Equal("text/html", r.Header("Content-Type"));
			Assert.Contains("new.html", r.Text);
		}

		[Fact]
		public void NewPageCreatesATextBoard()
		{
			Assert.Contains("name=\"certi\"", gw.Get("/new.html").Text);
			Guid id = gw.CreatePage("作ったテキスト板", WebType.TextOnlyBoard);

			Response r = gw.Get("/" + id + "/");
			Assert.Equal(200, r.Status);
			Assert.Contains("作ったテキスト板", r.Text);
		}

		[Theory]
		[InlineData(false, "正しいタイトルです")]
		[InlineData(true, "abcd")]
		public void WrongCodeOrShortTitleIsRefused(bool rightCode, string title)
		{
			int pages = Interface.GetWebHeaders().Length;
			gw.Get("/certification.png");
			string code = rightCode ? P2P.Node.CertificationCode : "wrong";

			Response r = gw.Post("/new.html", "title=" + Uri.EscapeDataString(title) + "&category=" + Uri.EscapeDataString("雑談") + "&type=text&certi=" + code);
			Assert.Contains("ページを作れませんでした", r.Text);
			Assert.Equal(pages, Interface.GetWebHeaders().Length);
		}

		[Fact]
		public void NewPageShowsTheTimeLimit()
		{
			gw.CreatePage("時間制限の前の板", WebType.TextOnlyBoard);
			string ini = Path.Combine(gw.Folder, "Settings", "P2P.ini");
			File.WriteAllText(ini, "[P2P]\r\nCreateInterval=10\r\n");
			try
			{
				string text = gw.Get("/new.html").Text;
				Assert.Contains("10分", text);
				Assert.DoesNotContain("name=\"certi\"", text);
			}
			finally
			{
				File.Delete(ini);
			}
		}
	}
}
