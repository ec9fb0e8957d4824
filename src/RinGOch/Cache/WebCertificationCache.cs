/*
 * Remembers, per page, the last post whose signature was checked and the posts that failed, tagged
 * with the page's creation time. A page whose creation time has changed therefore reads as
 * unknown. The table lives in memory. Initialize clears it and reloads it from
 * Settings/Certification.dat, and SaveData writes the whole table back to that file.
 */
using System;
using System.Collections;
using System.IO;

namespace RinGOch
{
	/// <summary>
	/// ページごとに、署名を確かめ終えた最後のポストと署名エラーのポストを覚えます。
	/// Settings\Certification.dat に保存します。
	/// </summary>
	public class WebCertificationCache
	{
		class Entry
		{
			public DateTime Created;
			public Guid EndGuid;
			public Guid[] ErrorPosts;
		}

		static Hashtable _table = new Hashtable();

		static string FilePath
		{
			get { return Path.Combine("Settings", "Certification.dat"); }
		}

		public static void Initialize()
		{
			lock (_table)
			{
				_table.Clear();
				if (!File.Exists(FilePath)) return;
				using (BinaryReader r = new BinaryReader(File.OpenRead(FilePath)))
				{
					// Layout: an Int32 entry count, then per entry a 16-byte page GUID, Int64
					// creation ticks, a 16-byte end GUID, an Int32 error count and that many
					// 16-byte GUIDs. One entry with two errors takes 4+16+8+16+4+32 = 80 bytes.
					int count = r.ReadInt32();
					for (int i = 0; i < count; i++)
					{
						Guid page = new Guid(r.ReadBytes(16));
						Entry e = new Entry();
						e.Created = new DateTime(r.ReadInt64());
						e.EndGuid = new Guid(r.ReadBytes(16));
						e.ErrorPosts = new Guid[r.ReadInt32()];
						for (int j = 0; j < e.ErrorPosts.Length; j++)
							e.ErrorPosts[j] = new Guid(r.ReadBytes(16));
						_table[page] = e;
					}
				}
			}
		}

		public static void SaveData()
		{
			lock (_table)
			{
				// Fields must be written in the same order Initialize reads them. File.Create
				// truncates any previous file.
				using (BinaryWriter w = new BinaryWriter(File.Create(FilePath)))
				{
					w.Write(_table.Count);
					foreach (DictionaryEntry de in _table)
					{
						Entry e = (Entry)de.Value;
						w.Write(((Guid)de.Key).ToByteArray());
						w.Write(e.Created.Ticks);
						w.Write(e.EndGuid.ToByteArray());
						w.Write(e.ErrorPosts.Length);
						foreach (Guid g in e.ErrorPosts)
							w.Write(g.ToByteArray());
					}
				}
			}
		}

		/// <summary>
		/// 署名を確かめ終えた最後のポスト。不明またはページが管理者に変更された(created が違う)時は Guid.Empty
		/// </summary>
		public static Guid GetEndGuid(Guid page, DateTime created)
		{
			lock (_table)
			{
				Entry e = (Entry)_table[page];
				// An entry stored under another creation time is ignored, so the caller gets
				// Guid.Empty as if nothing had been checked.
				if (e == null || e.Created != created) return Guid.Empty;
				return e.EndGuid;
			}
		}

		public static Guid[] GetSignErrorList(Guid page)
		{
			lock (_table)
			{
				Entry e = (Entry)_table[page];
				if (e == null) return new Guid[0];
				// Returns a copy, so callers cannot change the stored array. This lookup does not
				// compare the creation time.
				return (Guid[])e.ErrorPosts.Clone();
			}
		}

		public static void SetEndGuid(Guid page, DateTime created, Guid lastPost, Guid[] errorPosts)
		{
			// A new entry replaces the old one whole rather than being merged with it.
			Entry e = new Entry();
			e.Created = created;
			e.EndGuid = lastPost;
			e.ErrorPosts = errorPosts;
			lock (_table)
			{
				_table[page] = e;
			}
		}
	}
}
