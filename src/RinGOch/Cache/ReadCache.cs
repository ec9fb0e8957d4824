/*
 * Keeps the posts last read for each page in a shared table keyed by page id. An entry is returned
 * only while the caller passes the same length and time it was stored with by Set.
 */
using System;
using System.Collections;

namespace RinGOch
{
	/// <summary>
	/// 読み込んだポストをページごとに保持します(ファイルの長さと更新時刻が同じ間だけ有効)。
	/// </summary>
	public class ReadCache
	{
		class Entry
		{
			public long Length;
			public DateTime Time;
			public WebPostInfo[] Posts;
		}

		static Hashtable _table = new Hashtable();

		/// <summary>
		/// 保持しているポストを忘れます
		/// </summary>
		public static void Clear(Guid id)
		{
			lock (_table)
			{
				_table.Remove(id);
			}
		}

		/// <summary>
		/// 保持しているポストの複製(呼び出し側が書き換えてよい)。無い・古い時はnull
		/// </summary>
		internal static WebPostInfo[] Get(Guid id, long length, DateTime time)
		{
			Entry e;
			lock (_table)
			{
				e = (Entry)_table[id];
			}
			// Any change in length or time counts as stale and returns null. The stale entry stays
			// until Set replaces it or Clear removes it.
			if (e == null || e.Length != length || e.Time != time) return null;

			// Each post is rebuilt, so callers can change Name, Body or FileName on the result
			// without touching the cached entry.
			WebPostInfo[] posts = new WebPostInfo[e.Posts.Length];
			for (int i = 0; i < posts.Length; i++)
			{
				WebPostInfo p = e.Posts[i];
				posts[i] = new WebPostInfo(p.Name, p.Body, p.Posted, p.GUID, p.Trip, p.Signature, p.FileName, p.Data);
			}
			return posts;
		}

		internal static void Set(Guid id, long length, DateTime time, WebPostInfo[] posts)
		{
			Entry e = new Entry();
			e.Length = length;
			e.Time = time;
			e.Posts = posts;
			lock (_table)
			{
				_table[id] = e;
			}
		}
	}
}
