/*
 * Carries a page's header as read-only values and converts it to and from a binary form using
 * BinaryWriter and BinaryReader over UTF-8. The stream constructor must read the fields in exactly
 * the order Serialize writes them. Byte arrays use WebPostInfo's length-prefixed format, so a
 * change to that format changes this layout too.
 */
using System;
using System.IO;
using System.Text;

namespace RinGOch
{
	/// <summary>
	/// ページ(掲示板・Wiki・ブログ)のヘッダ情報です。
	/// </summary>
	public class WebHeaderInfo : IBinaryCodable
	{
		Guid _guid;
		WebType _type;
		string _title;
		string _category;
		byte[] _trip;
		DateTime _update;
		DateTime _created;
		int _posts;
		long _size;
		byte[] _hash;

		public Guid GUID	{ get { return _guid; } }
		public WebType Type	{ get { return _type; } }
		public string Title	{ get { return _title; } }
		public string Category	{ get { return _category; } }
		public byte[] Trip	{ get { return _trip; } }
		public DateTime Update	{ get { return _update; } }
		public DateTime Created	{ get { return _created; } }
		public int Posts	{ get { return _posts; } }
		public long Size	{ get { return _size; } }
		public byte[] Hash	{ get { return _hash; } }

		public WebHeaderInfo(Guid guid, WebType type, string title, string category, byte[] trip, DateTime update, DateTime created, int posts, long size, byte[] hash)
		{
			_guid = guid;
			_type = type;
			_title = title;
			_category = category;
			_trip = trip;
			_update = update;
			_created = created;
			_posts = posts;
			_size = size;
			_hash = hash;
		}

		public WebHeaderInfo(Stream strm)
		{
			// The reader is not disposed, so the stream stays open for the caller.
			BinaryReader r = new BinaryReader(strm, Encoding.UTF8);
			_guid = new Guid(r.ReadBytes(16));
			_type = (WebType)r.ReadInt32();
			_title = r.ReadString();
			_category = r.ReadString();
			// A null trip or hash round-trips as null, because a length of -1 is written for it.
			_trip = WebPostInfo.ReadBytes(r);
			_update = new DateTime(r.ReadInt64());
			_created = new DateTime(r.ReadInt64());
			_posts = r.ReadInt32();
			_size = r.ReadInt64();
			_hash = WebPostInfo.ReadBytes(r);
		}

		public void Serialize(Stream strm)
		{
			// Strings are written with a length prefix. Flushing without closing leaves the stream
			// open for further writes.
			BinaryWriter w = new BinaryWriter(strm, Encoding.UTF8);
			w.Write(_guid.ToByteArray());
			w.Write((int)_type);
			w.Write(_title);
			w.Write(_category);
			WebPostInfo.WriteBytes(w, _trip);
			// Dates are stored as ticks only, so their DateTimeKind is not kept.
			w.Write(_update.Ticks);
			w.Write(_created.Ticks);
			w.Write(_posts);
			w.Write(_size);
			WebPostInfo.WriteBytes(w, _hash);
			w.Flush();
		}
	}
}
