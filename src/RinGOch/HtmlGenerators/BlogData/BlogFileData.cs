namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 添付ファイルです。ファイル名 "file\0名前"、データ付き。
	/// </summary>
	public class BlogFileData : BlogPostData
	{
		/// <summary>
		/// Second NUL-separated field of the post's file name. It is compared case-insensitively
		/// when looked up.
		/// </summary>
		public string FileName;
		public byte[] RawData;
	}
}
