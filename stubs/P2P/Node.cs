// Stand-in for the P2P program that hosts the RinGOch gateway: a single local node with no network.
// It keeps the pages (headers in Cache\headers.dat, posts in Cache\<guid>.dat), the manager keys
// (Settings\ManagedThreads\<id>.dat), the trips (trip\*.xml), the captcha, the posting intervals
// (Settings\P2P.ini [P2P] PostInterval seconds, CreateInterval minutes) and chat rooms (in memory),
// and fills every delegate of RinGOch.Interface from them. The server rules that the P2P program's options
// set are read from Settings\P2P.ini [Server], each key named as its HttpServerSetting property:
// PublicMode, AuthorizeLocalAccess, AlwaysAuthorize, BasicPassword (user:pass), UseGzipDeflate,
// LoggingMode, UseExtendedDat (True/False); a key that is absent leaves the property as it is.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using RinGOch;

namespace P2P
{
	public class Node
	{
		/// <summary>
		/// 最後の certification.png が示すコード
		/// </summary>
		public static string CertificationCode;

		static string _accepted;
		static Dictionary<Guid, WebHeaderInfo> _headers = new Dictionary<Guid, WebHeaderInfo>();
		static Dictionary<Guid, object> _locks = new Dictionary<Guid, object>();
		static Dictionary<string, List<string>> _rooms = new Dictionary<string, List<string>>();
		static DateTime _lastPost;
		static DateTime _lastCreate;
		static Random _random = new Random();

		[DllImport("kernel32")]
		static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

		public static void Install(int port)
		{
			foreach (string dir in new string[] { "Settings", @"Settings\ManagedThreads", @"Settings\icons", "Cache", "trip" })
			{
				Directory.CreateDirectory(Local(dir));
			}
			IniMgr.path = Local(@"Settings\RinGOch.ini");
			HttpServerSetting.ServerPort = port;
			HttpServerSetting.BBSParameter = "l50";
			HttpServerSetting.LogFilePath = Environment.CurrentDirectory;
			foreach (string key in new string[] { "PublicMode", "AuthorizeLocalAccess", "AlwaysAuthorize", "BasicPassword", "UseGzipDeflate", "LoggingMode", "UseExtendedDat" })
			{
				PropertyInfo setting = typeof(HttpServerSetting).GetProperty(key);
				string value = Setting("Server", key, "");
				if (value != "") setting.SetValue(null, Convert.ChangeType(value, setting.PropertyType), null);
			}

			_headers.Clear();
			if (File.Exists(Local(@"Cache\headers.dat")))
			{
				using (FileStream fs = File.OpenRead(Local(@"Cache\headers.dat")))
				{
					while (fs.Position < fs.Length)
					{
						WebHeaderInfo h = new WebHeaderInfo(fs);
						_headers[h.GUID] = h;
					}
				}
			}
			_rooms.Clear();
			_lastPost = _lastCreate = DateTime.MinValue;
			CertificationCode = _accepted = null;

			Interface.GetInformation = GetInformation;
			Interface.CanPost = CanPost;
			Interface.CanCreatePage = CanCreatePage;
			Interface.LockWebCache = LockWebCache;
			Interface.UnlockWebCache = UnlockWebCache;
			Interface.DeleteWebCache = DeleteWebCache;
			Interface.IsCachedPage = IsCachedPage;
			Interface.ReadCachedWebHeader = ReadCachedWebHeader;
			Interface.GetWebHeaders = GetWebHeaders;
			Interface.GenerateCertificationImage = GenerateCertificationImage;
			Interface.CheckUpdatePage = CheckUpdatePage;
			Interface.PostToBbs = PostToBbs;
			Interface.IsEffectiveCertificationKey = IsEffectiveCertificationKey;
			Interface.CreatePage = CreatePage;
			Interface.GetTripList = GetTripList;
			Interface.GetManagePages = GetManagePages;
			Interface.ManagePage = ManagePage;
			Interface.IgnorePage = IgnorePage;
			Interface.ChatReadMessage = ChatReadMessage;
			Interface.ChatPostMessage = ChatPostMessage;
			Interface.ChatGetIconBinary = ChatGetIconBinary;
			Interface.ChatGetIcons = ChatGetIcons;
		}

		static string Local(string path)
		{
			return Path.Combine(Environment.CurrentDirectory, path.Replace('\\', Path.DirectorySeparatorChar));
		}

		static string CachePath(Guid id)
		{
			return Local(@"Cache\" + id + ".dat");
		}

		static int Setting(string key)
		{
			return int.Parse(Setting("P2P", key, "0"));
		}

		static string Setting(string section, string key, string def)
		{
			StringBuilder sb = new StringBuilder(256);
			GetPrivateProfileString(section, key, def, sb, 256, Local(@"Settings\P2P.ini"));
			return sb.ToString();
		}

		static void GetInformation(out string version, out int connections)
		{
			version = "P2P stand-in 1.0";
			connections = 0;
		}

		static bool CanPost()
		{
			return DateTime.Now >= _lastPost.AddSeconds(Setting("PostInterval"));
		}

		static bool CanCreatePage(out int remain)
		{
			TimeSpan left = _lastCreate.AddMinutes(Setting("CreateInterval")) - DateTime.Now;
			remain = left > TimeSpan.Zero ? (int)Math.Ceiling(left.TotalMinutes) : 0;
			return remain == 0;
		}

		#region ページとキャッシュ
		static object PageLock(Guid id)
		{
			lock (_locks)
			{
				if (!_locks.ContainsKey(id)) _locks[id] = new object();
				return _locks[id];
			}
		}

		static void LockWebCache(Guid id)
		{
			Monitor.Enter(PageLock(id));
		}

		static void UnlockWebCache(Guid id)
		{
			Monitor.Exit(PageLock(id));
		}

		static void DeleteWebCache(Guid id)
		{
			lock (PageLock(id))
			{
				File.Delete(CachePath(id));
				SetHeader(id, null);
			}
		}

		static bool IsCachedPage(Guid id)
		{
			lock (_headers) return _headers.ContainsKey(id);
		}

		static object ReadCachedWebHeader(Guid id)
		{
			WebHeaderInfo h;
			lock (_headers) _headers.TryGetValue(id, out h);
			return h;
		}

		static object[] GetWebHeaders()
		{
			lock (_headers) return new List<WebHeaderInfo>(_headers.Values).ToArray();
		}

		// ヘッダを差し替え(null で削除)、Cache\headers.dat に保存
		static void SetHeader(Guid id, WebHeaderInfo h)
		{
			lock (_headers)
			{
				if (h == null) _headers.Remove(id);
				else _headers[id] = h;
				using (FileStream fs = File.Create(Local(@"Cache\headers.dat")))
				{
					foreach (WebHeaderInfo x in _headers.Values) x.Serialize(fs);
				}
			}
		}

		// キャッシュファイルの大きさとハッシュを数え直したヘッダ
		static WebHeaderInfo Count(WebHeaderInfo h, string title, string cate, DateTime update, DateTime created, int posts)
		{
			byte[] data = File.ReadAllBytes(CachePath(h.GUID));
			using (SHA1 sha = SHA1.Create())
			{
				return new WebHeaderInfo(h.GUID, h.Type, title, cate, h.Trip, update, created, posts, data.Length, sha.ComputeHash(data));
			}
		}

		static short CheckUpdatePage(Guid id)
		{
			return 0; // 相手がいないので取りに行くものは無い
		}

		static void CreatePage(string title, string cate, int type, string certificationKey, out Guid pageid)
		{
			pageid = Guid.Empty;
			if (certificationKey == null || certificationKey != _accepted) return;
			_accepted = null;
			_lastCreate = DateTime.Now;

			pageid = Guid.NewGuid();
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(512))
			{
				File.WriteAllText(Local(@"Settings\ManagedThreads\" + pageid + ".dat"), pageid + "\r\n" + rsa.ToXmlString(true) + "\r\n");
				File.WriteAllBytes(CachePath(pageid), new byte[0]);
				WebHeaderInfo h = new WebHeaderInfo(pageid, (WebType)type, title, cate, Encoding.ASCII.GetBytes(rsa.ToXmlString(false)), DateTime.Now, DateTime.Now, 0, 0, null);
				SetHeader(pageid, Count(h, title, cate, h.Update, h.Created, 0));
			}
		}

		static Guid[] GetManagePages()
		{
			List<Guid> pages = new List<Guid>();
			foreach (string file in Directory.GetFiles(Local(@"Settings\ManagedThreads"), "*.dat"))
			{
				try
				{
					pages.Add(new Guid(File.ReadAllLines(file)[0]));
				}
				catch
				{
				}
			}
			return pages.ToArray();
		}

		static string ManagePage(Guid pageid, string title, string cate, Guid[] deletePosts)
		{
			WebHeaderInfo h = (WebHeaderInfo)ReadCachedWebHeader(pageid);
			if (h == null) return "ページがキャッシュにありません";
			string trip = TextUtility.XmlToTrip(Encoding.ASCII.GetString(h.Trip));
			Predicate<string> mine = delegate(string key) { return TextUtility.XmlToTrip(key) == trip; };
			if (FindKey(@"Settings\ManagedThreads", "*.dat", mine) == null && FindKey("trip", "*.xml", mine) == null)
			{
				return "このページの管理鍵がありません";
			}

			lock (PageLock(pageid))
			{
				List<WebPostInfo> posts = new List<WebPostInfo>();
				using (FileStream fs = File.OpenRead(CachePath(pageid)))
				{
					while (fs.Position < fs.Length)
					{
						WebPostInfo post = new WebPostInfo(fs);
						if (Array.IndexOf(deletePosts, post.GUID) < 0) posts.Add(post);
					}
				}
				using (FileStream fs = File.Create(CachePath(pageid)))
				{
					foreach (WebPostInfo post in posts) post.Serialize(fs);
				}
				SetHeader(pageid, Count(h, title ?? h.Title, cate ?? h.Category, h.Update, DateTime.Now, posts.Count));
			}
			return "";
		}

		// 0: 無視 2: キャッシュ削除 で捨てる。3(無視リストの読み直し)は WebPageManager.ApplyIgnore が捨てる
		static void IgnorePage(Guid id, int type)
		{
			if (type == 0 || type == 2) DeleteWebCache(id);
		}
		#endregion

		#region 投稿とトリップ
		// folder の秘密鍵XML(.dat は2行目から)のうち match に合うもの。無ければ null
		static string FindKey(string folder, string pattern, Predicate<string> match)
		{
			foreach (string file in Directory.GetFiles(Local(folder), pattern))
			{
				try
				{
					string text = File.ReadAllText(file);
					string key = text.Substring(text.IndexOf("<RSAKeyValue>")).Trim();
					if (match(key)) return key;
				}
				catch
				{
				}
			}
			return null;
		}

		static string[] GetTripList()
		{
			List<string> trips = new List<string>();
			FindKey("trip", "*.xml", delegate(string key) { trips.Add(TextUtility.XmlToTrip(key)); return false; });
			return trips.ToArray();
		}

		static Guid PostToBbs(Guid page, string name, string body, string trip, byte[] binary, string filename)
		{
			if (!CanPost() || !IsCachedPage(page)) return Guid.Empty;
			_lastPost = DateTime.Now;

			Guid id = Guid.NewGuid();
			DateTime now = DateTime.Now;
			byte[] tripKey = null;
			byte[] sign = null;
			string key = (trip == null || trip == "") ? null
				: FindKey("trip", "*.xml", delegate(string k) { return TextUtility.XmlToTrip(k) == trip; });
			if (key != null)
			{
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
				using (MemoryStream ms = new MemoryStream())
				{
					rsa.FromXmlString(key);
					tripKey = Encoding.ASCII.GetBytes(rsa.ToXmlString(false));
					new WebPostInfo(name, body, now, id, tripKey, null, filename, binary).Serialize(ms);
					sign = rsa.SignData(ms.ToArray(), new SHA1CryptoServiceProvider());
				}
			}

			lock (PageLock(page))
			{
				WebHeaderInfo h = (WebHeaderInfo)ReadCachedWebHeader(page);
				if (h == null) return Guid.Empty;
				using (FileStream fs = new FileStream(CachePath(page), FileMode.Append))
				{
					new WebPostInfo(name, body, now, id, tripKey, sign, filename, binary).Serialize(fs);
				}
				SetHeader(page, Count(h, h.Title, h.Category, now, h.Created, h.Posts + 1));
			}
			WebPageUpdateFlag.SetFlag(page, true);
			return id;
		}
		#endregion

		#region 画像認証
		static Bitmap GenerateCertificationImage()
		{
			string code;
			lock (_random) code = _random.Next(10000, 100000).ToString();
			Bitmap b = new Bitmap(100, 32);
			using (Graphics g = Graphics.FromImage(b))
			using (Font font = new Font(FontFamily.GenericSansSerif, 16))
			{
				g.Clear(Color.White);
				g.DrawString(code, font, Brushes.Black, 8, 4);
			}
			CertificationCode = code;
			return b;
		}

		// コードは1度だけ有効。通ったキーは続く CreatePage に渡される
		static bool IsEffectiveCertificationKey(string key)
		{
			bool ok = CertificationCode != null && key == CertificationCode;
			CertificationCode = null;
			_accepted = ok ? key : null;
			return ok;
		}
		#endregion

		#region チャット
		static string[] ChatReadMessage(string room, int count)
		{
			lock (_rooms)
			{
				List<string> lines = new List<string>();
				if (_rooms.ContainsKey(room ?? "")) lines.AddRange(_rooms[room ?? ""]);
				lines.Reverse();
				return lines.GetRange(0, Math.Min(Math.Max(count, 0), lines.Count)).ToArray();
			}
		}

		static bool ChatPostMessage(string room, string msg, string iconPath, IPAddress client)
		{
			lock (_rooms)
			{
				if (!_rooms.ContainsKey(room ?? "")) _rooms[room ?? ""] = new List<string>();
				_rooms[room ?? ""].Add(DateTime.Now.ToString("HH:mm:ss") + " [" + iconPath + "] " + msg);
			}
			return true;
		}

		// Settings\icons のファイル名
		static string[] ChatGetIcons()
		{
			List<string> icons = new List<string>();
			foreach (string file in Directory.GetFiles(Local(@"Settings\icons")))
			{
				icons.Add(Path.GetFileName(file));
			}
			return icons.ToArray();
		}

		// SHA1 が hash に一致するアイコンの中身
		static byte[] ChatGetIconBinary(byte[] hash)
		{
			using (SHA1 sha = SHA1.Create())
			{
				foreach (string file in Directory.GetFiles(Local(@"Settings\icons")))
				{
					byte[] data = File.ReadAllBytes(file);
					if (Convert.ToBase64String(sha.ComputeHash(data)) == Convert.ToBase64String(hash)) return data;
				}
			}
			return null;
		}
		#endregion
	}
}
