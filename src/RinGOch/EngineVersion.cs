namespace RinGOch
{
	/// <summary>
	/// <br/>エンジンのバージョン管理
	/// </summary>
	public class EngineVersion
	{
		//★章　以下フィールド編★
		public const string BlogEngineVersion = "1.01";
		/// <summary>
		/// Constants are compiled into callers, so rebuild them after changing these.
		/// </summary>
		public const string WikiEngineVersion = "1.05";
		public const string RinGOchVersion = "2.05.03";
	}
}
