/*
 * Collects static delegate fields that act as hooks. Another part of the program assigns an
 * implementation to each field, and callers invoke it through the shared static. Every hook starts
 * as null, so invoking one before it is assigned throws NullReferenceException. The hooks cover
 * server information, page creation and posting, web cache locking and lookup, page management and
 * ignoring, and chat messages and icons. Many of them are keyed by Guid.
 */
using System;
using System.Drawing;
using System.Net;

namespace RinGOch
{
	/// <summary>
	/// Interface の概要の説明です。
	/// </summary>
	public class Interface
	{
		/// <summary>
		/// Hands back the version and connection count through out parameters rather than as a
		/// return value.
		/// </summary>
		public delegate void GetInformationDelegate(out string version, out int connections);
		public static GetInformationDelegate GetInformation = null;

		public delegate bool CanPostDelegate();
		public static CanPostDelegate CanPost = null;

		/// <summary>
		/// Returns the yes/no answer as its result and passes a count back through remain.
		/// </summary>
		public delegate bool CanCreatePageDelegate(out int remain);
		public static CanCreatePageDelegate CanCreatePage = null;
		
		/// <summary>
		/// One delegate type serves three hooks, lock, unlock and delete, each of which takes only
		/// the cache entry's Guid.
		/// </summary>
		public delegate void WebCacheDelegate(Guid id);
		public static WebCacheDelegate LockWebCache = null;
		public static WebCacheDelegate UnlockWebCache = null;
		public static WebCacheDelegate DeleteWebCache = null;

		public delegate bool IsCachedPageDelegate(Guid id);
		public static IsCachedPageDelegate IsCachedPage = null;

		public delegate object ReadCachedWebHeaderDelegate(Guid id);
		public static ReadCachedWebHeaderDelegate ReadCachedWebHeader = null;

		public delegate object[] GetWebHeadersDelegate();
		public static GetWebHeadersDelegate GetWebHeaders = null;

		public delegate Bitmap GenerateImageDelegate();
		public static GenerateImageDelegate GenerateCertificationImage = null;

		public delegate short CheckUpdateDelegate(Guid id);
		public static CheckUpdateDelegate CheckUpdatePage = null;

		public delegate Guid PostToBbsDelegate(Guid page, string name, string body, string trip, byte[] binary, string filename);
		public static PostToBbsDelegate PostToBbs = null;

		public delegate bool IsEffectiveCertificationKeyDelegate(string key);
		public static IsEffectiveCertificationKeyDelegate IsEffectiveCertificationKey = null;

		public delegate void CreatePageDelegate(string title, string cate, int type, string certificationKey, out Guid pageid);
		public static CreatePageDelegate CreatePage = null;

		public delegate string[] GetTripListDelegate();
		public static GetTripListDelegate GetTripList = null;

		public delegate Guid[] GetManagePagesDelegate();
		public static GetManagePagesDelegate GetManagePages = null;

		public delegate string ManagePageDelegate(Guid pageid, string title, string cate, Guid[] deletePosts);
		public static ManagePageDelegate ManagePage = null;

		public delegate void IgnoreDelegate(Guid id, int type);
		public static IgnoreDelegate IgnorePage = null;

		public delegate Guid[] GetIgnoreListDelegate();

        public delegate string[] ChatReadMessageDelegate(string room, int count);
        public static ChatReadMessageDelegate ChatReadMessage = null;

        public delegate bool ChatPostMessageDelegate(string room, string msg, string iconPath, IPAddress client);
        public static ChatPostMessageDelegate ChatPostMessage = null;

        public delegate byte[] ChatIconDelegate(byte[] hash);
        public static ChatIconDelegate ChatGetIconBinary = null;

        public delegate string[] ChatGetIconFilesDelegate();
        public static ChatGetIconFilesDelegate ChatGetIcons = null;

		/// <summary>
		/// Calls CanCreatePage and discards the remain count, for callers that need only the bool.
		/// CanCreatePage must be assigned before this is called.
		/// </summary>
		public static bool CanCreatePageB()
		{
			int re = 0;
			return (RinGOch.Interface.CanCreatePage(out re));
		}
	}
}
