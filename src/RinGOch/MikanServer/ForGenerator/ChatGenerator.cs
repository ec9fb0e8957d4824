/*
 * Answers GET requests for the chat page. With a hash parameter it returns an icon's bytes.
 * Otherwise it fills template\gateway\chat.html with the room's latest messages and the icon list,
 * encoded as Shift_JIS.
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace RinGOch.MikanServer.ForGenerator
{
	/// <summary>
	/// チャット(chat.p2p)のGETを処理します。発言のPOSTはChatProcessor
	/// </summary>
	public class ChatGenerator
	{
		//HttpServerはchat.p2pのGETパラメタをshift-jisで読むので、ページもshift-jisで返す
		private static Encoding _sjis = Encoding.GetEncoding("shift-jis");

		public static byte[] Generate(StringDictionary param)
		{
			//hash指定(16進)ならアイコンの画像を返す
			if (param["hash"] != null)
			{
				string hex=param["hash"];
				// Two hex digits make one byte, so "ab12" gives two bytes. An odd last digit is
				// dropped, and a non-hex pair makes Convert.ToByte throw.
				byte[] hash=new byte[hex.Length / 2];
				for (int i=0; i < hash.Length; i++)
				{
					hash[i]=Convert.ToByte(hex.Substring(i * 2,2),16);
				}
				return Interface.ChatGetIconBinary(hash);
			}

			string room=param["room"] == null ? "" : param["room"];
			// The count is 50 when the parameter is missing or fails TextUtility.IsNumeric.
			int count=50;
			if (TextUtility.IsNumeric(param["count"]))
			{
				count=int.Parse(param["count"]);
			}

			string temp=HttpHtmlGenerator.ReadTemplateFile(@"template\gateway\chat.html");

			//発言
			var messages=new StringBuilder();
			foreach(string line in Interface.ChatReadMessage(room,count))
			{
				messages.Append("<li>" + HttpUtility.HtmlEncode(line) + "</li>\r\n");
			}

			//アイコン
			var icons=new StringBuilder();
			foreach(string icon in Interface.ChatGetIcons())
			{
				icons.Append("<option value=\"" + HttpUtility.HtmlEncode(icon) + "\">" +
					HttpUtility.HtmlEncode(icon) + "</option>");
			}

			// Every value taken from the query is HTML-encoded before it enters the template.
			temp=temp.Replace("%ROOM%",HttpUtility.HtmlEncode(room));
			temp=temp.Replace("%COUNT%",count.ToString());
			temp=temp.Replace("%TYPE%",HttpUtility.HtmlEncode(param["type"] == null ? "" : param["type"]));
			temp=temp.Replace("%SORT%",HttpUtility.HtmlEncode(param["sort"] == null ? "" : param["sort"]));
			temp=temp.Replace("%ICONS%",icons.ToString());
			// User text goes in last, so a message containing %ROOM% or a similar marker is not
			// replaced by a later step.
			temp=temp.Replace("%MESSAGES%",messages.ToString());

			return _sjis.GetBytes(temp);
		}
	}
}
