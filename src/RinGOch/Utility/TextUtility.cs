/*
 * Small text helpers: substring extraction between markers, short ids and trips from GUIDs and RSA
 * keys, and formatting of sizes, dates, bytes and quoted text.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RinGOch
{
	/// <summary>
	/// 文字列処理の道具箱です。
	/// </summary>
	public class TextUtility
	{
		/// <summary>
		/// beginとその次のendに挟まれた文字列を返します。見つからなければ例外を投げます。
		/// </summary>
		public static string GetMiddleRangeString(string text, string begin, string end)
		{
			// For "a<x>12</x>" with "<x>" and "</x>", start is 1+3 = 4 and stop is 6, giving "12".
			int start = text.IndexOf(begin);
			if (start < 0) throw new ArgumentException("not found: " + begin);
			start += begin.Length;
			int stop = text.IndexOf(end, start);
			if (stop < 0) throw new ArgumentException("not found: " + end);
			return text.Substring(start, stop - start);
		}

		/// <summary>
		/// GUIDからレスID(4文字)を求めます。
		/// </summary>
		public static string GuidToResID(Guid guid)
		{
			// Base64 of 16 bytes is 24 characters; the first four encode the first three bytes of
			// the GUID.
			return Convert.ToBase64String(guid.ToByteArray()).Substring(0, 4);
		}

		public static string SizeToString(long size)
		{
			// For example, 1023 gives "1023B" and 1536 gives "1.5KB". The decimal separator
			// follows the current culture.
			if (size < 1024) return size + "B";
			if (size < 1024 * 1024) return (size / 1024.0).ToString("0.0") + "KB";
			if (size < 1024L * 1024 * 1024) return (size / (1024.0 * 1024)).ToString("0.0") + "MB";
			return (size / (1024.0 * 1024 * 1024)).ToString("0.0") + "GB";
		}

		public static string DateTimeToString(DateTime date)
		{
			return date.ToString("yyyy/MM/dd HH:mm:ss");
		}

		public static string ByteArrayToString(byte[] data)
		{
			if (data == null) return "";
			StringBuilder sb = new StringBuilder(data.Length * 2);
			foreach (byte b in data) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}

		/// <summary>
		/// RSA鍵のXML(公開・秘密どちらでも)から短いトリップ文字列を作ります。
		/// </summary>
		public static string XmlToTrip(string keyXml)
		{
			// Public and private key XML share the same Modulus, so both give the same trip.
			string modulus = GetMiddleRangeString(keyXml, "<Modulus>", "</Modulus>");
			using (SHA1 sha = SHA1.Create())
			{
				// SHA-1 yields 20 bytes, or 28 base64 characters, of which the first 10 are kept.
				return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(modulus))).Substring(0, 10);
			}
		}

		public static bool IsNumeric(string text)
		{
			int n;
			// Only values within the int range count, so "2147483648" is false.
			return int.TryParse(text, out n);
		}

		/// <summary>
		/// 各行の頭にprefixを付けます。
		/// </summary>
		public static string ToQuotationText(string text, string prefix)
		{
			// Normalizes to LF, then prefixes after each LF: "a\r\nb" with "> " gives "> a\n> b".
			// A trailing newline leaves a final bare prefix.
			return prefix + text.Replace("\r\n", "\n").Replace("\n", "\n" + prefix);
		}
	}
}
