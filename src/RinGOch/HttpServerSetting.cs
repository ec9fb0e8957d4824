/*
 * Holds the server's settings as static fields behind static get/set properties, so all code reads
 * and changes one shared copy without creating an instance. Each field starts with a built-in
 * default that stays in effect until something assigns the property. Nothing here checks or clamps
 * assigned values. HttpUtility.UrlDecode(string) reads HtmlEncoding from here, so changing that
 * property changes how that overload decodes.
 */
using System.Text;
using System.Drawing.Drawing2D;

namespace RinGOch
{
	/// <summary>
	/// HttpServerSetting の概要の説明です。
	/// </summary>
	public class HttpServerSetting
	{
		static bool _logging = false;
		/// <summary>
		/// The default of 256 is stored as given by the setter, so zero or negative values are
		/// accepted here without complaint.
		/// </summary>
		static int _max = 256;
		static bool _remote = false;
		static bool _public = false;
		static int _port = 8000;
		static string _local = "";
		static Encoding _encoding = Encoding.UTF8;
		/// <summary>
		/// Thumbnails default to a 160 by 160 pixel box, drawn with HighQualityBicubic
		/// interpolation unless ThumbnailInterpolationMode is reassigned.
		/// </summary>
		static int _thumWidth = 160;
		static int _thumHeight = 160;
		static InterpolationMode _thumQuality = InterpolationMode.HighQualityBicubic;
		/// <summary>
		/// The log path defaults to the root of drive C until LogFilePath is set.
		/// </summary>
		static string _logpath = @"C:\";
		static bool _useGzip = false;
		/// <summary>
		/// These two fields have no initializer, so BBSParameter and BasicPassword return null
		/// until they are assigned.
		/// </summary>
		static string _bbsParam;
		static string _pass;
		static bool _localAuth = false;
		static bool _alwaysAuth = false;
		static bool _useExtendedDat = false;

		static bool _memoryCleanup = false;
		static bool _loggingMemory = false;

		public static bool LoggingMode	{ get { return _logging; } set { _logging = value; } }
		public static int NumberOfMaximumConnections	{ get { return _max; } set { _max = value; } }
		public static bool AcceptRemote	{ get { return _remote; } set { _remote = value; } }
		public static bool PublicMode	{ get { return _public; } set { _public = value; } }
		public static int ServerPort	{ get { return _port; } set { _port = value; } }
		public static string BindAddress	{ get { return _local; } set { _local = value; } }
		public static Encoding HtmlEncoding	{ get { return _encoding; } set { _encoding = value; } }
		public static int ThumbnailWidth	{ get { return _thumWidth; } set { _thumWidth = value; } }
		public static int ThumbnailHeight	{ get { return _thumHeight; } set { _thumHeight = value; } }
		public static InterpolationMode ThumbnailInterpolationMode	{ get { return _thumQuality; } set { _thumQuality = value; } }
		public static string LogFilePath	{ get { return _logpath; } set { _logpath = value; } }
		public static bool UseGzipDeflate	{ get { return _useGzip; } set { _useGzip = value; } }
		public static string BBSParameter	{ get { return _bbsParam; } set { _bbsParam = value; } }
		public static string BasicPassword	{ get { return _pass; } set { _pass = value; } }
		public static bool AuthorizeLocalAccess	{ get { return _localAuth; } set { _localAuth = value; } }
		public static bool AlwaysAuthorize	{ get { return _alwaysAuth; } set { _alwaysAuth = value; } }
		public static bool UseExtendedDat	{ get { return _useExtendedDat; } set { _useExtendedDat = value; } }

		public static bool MemoryCleansUpPeriodically	{ get { return _memoryCleanup; } set { _memoryCleanup = value; } }
		public static bool LoggingMemory	{ get { return _loggingMemory; } set { _loggingMemory = value; } }
	}
}
