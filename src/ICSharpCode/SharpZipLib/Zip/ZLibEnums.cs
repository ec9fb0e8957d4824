namespace ICSharpCode.SharpZipLib.Zip {
	/// <summary>
	/// 使用する圧縮方法列挙型
	/// </summary>
	public enum CompressionMethod {
		/// <summary>
		/// Values equal the method numbers written in ZIP headers, so keep them unchanged.
		/// </summary>
		Stored = 0, //!< 無圧縮
		Deflated = 8 //!< Deflate圧縮
	}
}
namespace ICSharpCode.SharpZipLib.Zip.Compression {
	/// <summary>
	/// 圧縮方式列挙型
	/// </summary>
	public enum DeflateStrategy {
		Default = 0,  //!< 既定の圧縮方式
		Filtered = 1, //!< フィルタリング方式
		HuffmanOnly = 2 //!< ハフマン法のみ
	}
}
