/*
 * Keeps an append-only ignore list of pages as tab-separated GUID and title lines in
 * Settings/IgnoreList.txt. ApplyIgnore drops each listed page's cached data.
 */
using System;
using System.IO;

namespace RinGOch
{
	/// <summary>
	/// 無視リスト。Settings\IgnoreList.txt に1行「guid&lt;TAB&gt;タイトル」で保存します。
	/// </summary>
	public class WebPageManager
	{
		static object _lock = new object();

		static string FilePath
		{
			get { return Path.Combine("Settings", "IgnoreList.txt"); }
		}

		public static void AppendIgnore(Guid page, string title)
		{
			lock (_lock)
			{
				// Nothing checks for duplicates, so a page can appear more than once; a repeat
				// only clears the same page again.
				File.AppendAllText(FilePath, page.ToString() + "\t" + title + "\r\n");
			}
		}

		/// <summary>
		/// 無視リストを読み直し、載っているページのキャッシュを捨てます
		/// </summary>
		public static void ApplyIgnore()
		{
			string[] lines;
			lock (_lock)
			{
				if (!File.Exists(FilePath)) return;
				lines = File.ReadAllLines(FilePath);
			}
			// The file is read under the lock but processed after it is released, so appends are
			// not held up by the clearing.
			foreach (string line in lines)
			{
				// A GUID in default format is 36 characters, the same form page.ToString() writes.
				// Shorter lines are skipped.
				if (line.Length < 36) continue;
				Guid page = new Guid(line.Substring(0, 36));
				Interface.DeleteWebCache(page);
				ReadCache.Clear(page);
			}
		}
	}
}
