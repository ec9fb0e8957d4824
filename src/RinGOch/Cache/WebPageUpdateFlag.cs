/*
 * Holds an in-memory flag for each page and the time it was last set. GetUpdatedPages lists the
 * flagged pages, newest first.
 */
using System;
using System.Collections;

namespace RinGOch
{
	/// <summary>
	/// ページの更新フラグ(ホストが投稿時にtrue、閲覧でfalse)
	/// </summary>
	public class WebPageUpdateFlag
	{
		class Entry
		{
			public bool Flag;
			public DateTime Time;
		}

		static Hashtable _table = new Hashtable();

		public static void SetFlag(Guid page, bool flag)
		{
			Entry e = new Entry();
			e.Flag = flag;
			// Every SetFlag call restamps the time, even when the value is unchanged, which moves
			// the page in the GetUpdatedPages order.
			e.Time = DateTime.Now;
			lock (_table)
			{
				_table[page] = e;
			}
		}

		public static bool GetFlag(Guid page, bool defaultValue)
		{
			lock (_table)
			{
				Entry e = (Entry)_table[page];
				// A page never set yields the caller's default.
				return e == null ? defaultValue : e.Flag;
			}
		}

		/// <summary>
		/// フラグがtrueのページ。新しく立った順
		/// </summary>
		public static Guid[] GetUpdatedPages()
		{
			ArrayList pages = new ArrayList();
			ArrayList times = new ArrayList();
			lock (_table)
			{
				foreach (DictionaryEntry de in _table)
				{
					Entry e = (Entry)de.Value;
					if (!e.Flag) continue;
					pages.Add(de.Key);
					times.Add(e.Time);
				}
			}
			Guid[] result = (Guid[])pages.ToArray(typeof(Guid));
			DateTime[] keys = (DateTime[])times.ToArray(typeof(DateTime));
			// Sorts the times ascending, carrying the pages along, then reverses. Page A flagged
			// at 10:00 and B at 10:05 give [A, B], then [B, A]. Pages with equal times may come
			// out in either order.
			Array.Sort(keys, result);
			Array.Reverse(result);
			return result;
		}
	}
}
