/*
 * Represents one post with a binary form used both for storage and as the content the author's RSA
 * signature covers. Serialize and the stream constructor must keep the same field order.
 * IsEffectiveSignature verifies against the Serialize output of a copy without the signature, so
 * any change to Serialize changes what is verified. Equality and hashing use the post GUID alone.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RinGOch
{
	/// <summary>
	/// ページへの1件のポストです。
	/// </summary>
	public class WebPostInfo : IBinaryCodable
	{
		string _name;
		string _body;
		DateTime _posted;
		Guid _guid;
		byte[] _trip;
		byte[] _signature;
		string _fileName;
		byte[] _data;

		public string Name	{ get { return _name; } set { _name = value; } }
		public string Body	{ get { return _body; } set { _body = value; } }
		public string FileName	{ get { return _fileName; } set { _fileName = value; } }
		public DateTime Posted	{ get { return _posted; } }
		public Guid GUID	{ get { return _guid; } }
		public byte[] Trip	{ get { return _trip; } }
		public byte[] Signature	{ get { return _signature; } }
		public byte[] Data	{ get { return _data; } }

		/// <summary>
		/// このポストが属するWikiページ名(無名はFrontPage)
		/// </summary>
		public string WikiName
		{
			// A null or empty file name belongs to FrontPage.
			get { return (_fileName == null || _fileName == "") ? "FrontPage" : _fileName; }
		}

		public WebPostInfo(string name, string body, DateTime posted, Guid guid, byte[] trip, byte[] signature, string fileName, byte[] data)
		{
			_name = name;
			_body = body;
			_posted = posted;
			_guid = guid;
			_trip = trip;
			_signature = signature;
			_fileName = fileName;
			_data = data;
		}

		public WebPostInfo(Stream strm)
		{
			BinaryReader r = new BinaryReader(strm, Encoding.UTF8);
			_name = r.ReadString();
			_body = r.ReadString();
			_posted = new DateTime(r.ReadInt64());
			_guid = new Guid(r.ReadBytes(16));
			_trip = ReadBytes(r);
			_signature = ReadBytes(r);
			_fileName = r.ReadString();
			_data = ReadBytes(r);
		}

		public void Serialize(Stream strm)
		{
			BinaryWriter w = new BinaryWriter(strm, Encoding.UTF8);
			// Null strings are written as empty, so after a round trip they come back as "" rather
			// than null.
			w.Write(_name ?? "");
			w.Write(_body ?? "");
			w.Write(_posted.Ticks);
			w.Write(_guid.ToByteArray());
			WriteBytes(w, _trip);
			WriteBytes(w, _signature);
			w.Write(_fileName ?? "");
			WriteBytes(w, _data);
			w.Flush();
		}

		/// <summary>
		/// 署名がトリップの鍵で正しく検証できるかどうか。トリップ無しは常に有効です。
		/// 署名されるのは、署名を除いたポストの内容です。
		/// </summary>
		public bool IsEffectiveSignature()
		{
			// A post without a trip is unsigned and always counts as valid.
			if (_trip == null || _trip.Length == 0) return true;
			try
			{
				using (MemoryStream ms = new MemoryStream())
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				{
					// Rebuilds the post with a null signature, which Serialize writes as length
					// -1, to get the signed content.
					new WebPostInfo(_name, _body, _posted, _guid, _trip, null, _fileName, _data).Serialize(ms);
					// The trip bytes hold the RSA public key XML as ASCII text.
					rsa.FromXmlString(Encoding.ASCII.GetString(_trip));
					return rsa.VerifyData(ms.ToArray(), new SHA1CryptoServiceProvider(), _signature);
				}
			}
			catch
			{
				// Any failure, such as malformed key XML or a missing signature, counts as an
				// invalid signature.
				return false;
			}
		}

		public override bool Equals(object obj)
		{
			WebPostInfo p = obj as WebPostInfo;
			// Two posts with the same GUID are equal even if their contents differ; GetHashCode
			// matches this for hash tables.
			return p != null && p._guid.Equals(_guid);
		}

		public override int GetHashCode()
		{
			return _guid.GetHashCode();
		}

		internal static byte[] ReadBytes(BinaryReader r)
		{
			int len = r.ReadInt32();
			// A negative length means null and 0 means an empty array, so null and empty stay
			// distinct.
			return len < 0 ? null : r.ReadBytes(len);
		}

		internal static void WriteBytes(BinaryWriter w, byte[] data)
		{
			if (data == null)
			{
				// -1 marks null for ReadBytes.
				w.Write(-1);
				return;
			}
			w.Write(data.Length);
			w.Write(data);
		}
	}
}
