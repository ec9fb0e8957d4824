/*
 * Holds one blog entry as built by BlogDataDivider, and turns a title into the lowercase hex MD5
 * of its UTF-8 bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// ブログの記事です。ファイル名 "yyyy/MM/dd\0タイトル"、名前 ""、管理者の署名付き。
	/// </summary>
	public class BlogData : BlogPostData
	{
		public string Title;
		public string Body;
		public string Name;
		public byte[] Sign;
		public byte[] Trip;

		/// <summary>記事URLに使うタイトルのハッシュ</summary>
		public string TitleHash
		{
			get { return GetTitleHash(Title); }
		}

		public static string GetTitleHash(string title)
		{
			// A null title hashes the same as an empty one.
			return GetTitleHash(Encoding.UTF8.GetBytes(title ?? ""));
		}

		/// <summary>MD5の小文字16進</summary>
		public static string GetTitleHash(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
			{
				// BitConverter gives uppercase pairs joined by dashes, and stripping and lowering
				// them leaves 32 lowercase hex characters.
				return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLower();
			}
		}
	}
}
