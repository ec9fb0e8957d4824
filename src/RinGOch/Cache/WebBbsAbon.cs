/*
 * Loads and saves each page's hidden post ids as a text file under Settings/Abon, relative to the
 * working directory, with one GUID per line. One shared lock serializes every read and write
 * across all pages.
 */
using System;
using System.Collections;
using System.IO;

namespace RinGOch
{
	/// <summary>
	/// ページごとのあぼ～ん(非表示)ポスト。Settings\Abon\&lt;page&gt;.txt に1行1GUIDで保存します。
	/// </summary>
	public class WebBbsAbon
	{
		static object _lock = new object();

		static string FilePath(Guid page)
		{
			return Path.Combine(Path.Combine("Settings", "Abon"), page.ToString() + ".txt");
		}

		public static Guid[] GetList(Guid page)
		{
			lock (_lock)
			{
				string path = FilePath(page);
				if (!File.Exists(path)) return new Guid[0];
				ArrayList list = new ArrayList();
				foreach (string line in File.ReadAllLines(path))
				{
					// Blank lines, such as a trailing one, are skipped. A line that is not a GUID
					// makes the Guid constructor throw.
					if (line.Length > 0) list.Add(new Guid(line));
				}
				return (Guid[])list.ToArray(typeof(Guid));
			}
		}

		public static void SetList(Guid page, Guid[] posts)
		{
			lock (_lock)
			{
				string path = FilePath(page);
				// Creates the folder on the first save. WriteAllLines replaces the whole file, so
				// the passed array becomes the full list.
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				string[] lines = new string[posts.Length];
				for (int i = 0; i < posts.Length; i++)
					lines[i] = posts[i].ToString();
				File.WriteAllLines(path, lines);
			}
		}
	}
}
