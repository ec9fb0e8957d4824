/*
 * Reads a page's cached header and its posts from the host's cache. Header lookups go through the
 * Interface delegates. Posts are parsed from Cache\<guid>.dat while the host's lock for that page
 * is held, and each parse is stored in ReadCache under the file's length and last write time.
 */
using System;
using System.Collections;
using System.IO;

namespace RinGOch
{
	/// <summary>
	/// ホストのキャッシュ(ヘッダとCache\&lt;guid&gt;.dat)を読みます。
	/// </summary>
	public class WebCacheReader
	{
		public static bool IsCached(Guid id)
		{
			return Interface.IsCachedPage(id);
		}

		public static bool IsCached(WebHeaderInfo info)
		{
			return Interface.IsCachedPage(info.GUID);
		}

		/// <summary>
		/// キャッシュされたヘッダ。無ければnull
		/// </summary>
		public static WebHeaderInfo ReadHeader(Guid id)
		{
			if (!Interface.IsCachedPage(id)) return null;
			return (WebHeaderInfo)Interface.ReadCachedWebHeader(id);
		}

		/// <summary>
		/// ページの全ポスト(投稿順)。呼ぶたびに新しい配列とポストを返します。
		/// </summary>
		public static WebPostInfo[] ReadAllPost(Guid id)
		{
			// The path is relative, so it resolves against the process's current directory.
			string path = Path.Combine("Cache", id.ToString() + ".dat");
			// The lock is taken before the existence check, and the finally block releases it on
			// every return and on any exception thrown by parsing.
			Interface.LockWebCache(id);
			try
			{
				FileInfo fi = new FileInfo(path);
				// A page with no posts file gives an empty array, not null.
				if (!fi.Exists) return new WebPostInfo[0];

				WebPostInfo[] posts = ReadCache.Get(id, fi.Length, fi.LastWriteTimeUtc);
				if (posts != null) return posts;

				ArrayList list = new ArrayList();
				using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// Posts lie back to back with no count in front, and each WebPostInfo
					// constructor consumes one from the stream.
					while (fs.Position < fs.Length)
						list.Add(new WebPostInfo(fs));
				}
				posts = (WebPostInfo[])list.ToArray(typeof(WebPostInfo));
				ReadCache.Set(id, fi.Length, fi.LastWriteTimeUtc, posts);
				// The result is read back through ReadCache.Get with the same key, so a fresh
				// parse is returned the same way as a ReadCache hit.
				return ReadCache.Get(id, fi.Length, fi.LastWriteTimeUtc);
			}
			finally
			{
				Interface.UnlockWebCache(id);
			}
		}

		/// <summary>
		/// ページのポストのうち、idsにあるものだけ
		/// </summary>
		public static WebPostInfo[] ReadAllPostUsingGuid(Guid page, Guid[] ids)
		{
			ArrayList list = new ArrayList();
			foreach (WebPostInfo post in ReadAllPost(page))
			{
				// The result keeps the page's post order, not the order of ids, and ids that match
				// no post are skipped.
				if (Array.IndexOf(ids, post.GUID) >= 0)
					list.Add(post);
			}
			return (WebPostInfo[])list.ToArray(typeof(WebPostInfo));
		}
	}
}
