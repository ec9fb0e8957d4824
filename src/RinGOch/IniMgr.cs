/*
 * Reads and writes key=value pairs in a Windows INI file through the kernel32 profile-string
 * functions. Every overload works on the static path field, which must be set before use.
 * Overloads without a section use the section "DATA", and the integer overloads convert through
 * ToString and int.Parse.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace RinGOch
{
	/// <summary>
	/// IniMgr の概要の説明です。
	/// </summary>
	public class IniMgr
	{
        /// <summary>
        /// Values are read into a buffer of this many characters, so a longer stored value comes
        /// back cut short.
        /// </summary>
        protected const int bufferSize = 512;

        [DllImport("kernel32")]
            private static extern long WritePrivateProfileString(string section,string key,string val,string filePath);
        [DllImport("kernel32")]
            private static extern int GetPrivateProfileString(string section,string key,string def,StringBuilder retVal,int size,string filePath);
		        
        public static string path;

		public static string read(string key)
		{
			return read(key, "");
		}

		public static string read(string key, string def)
		{
			return read("DATA", key, def);
		}

		/// <summary>
		/// Passes the default as text, so a missing key yields def: read("Port", 8000) gives 8000.
		/// A stored non-numeric value makes int.Parse throw, because the try in the string overload
		/// covers only the native read.
		/// </summary>
		public static int read(string key, int def)
		{
			return int.Parse(read("DATA", key, def.ToString()));
		}

		public static int read(string section, string key, int def)
		{
			return int.Parse(read(section, key, def.ToString()));
		}

		///<summary>
        ///iniファイルに書き込んでいる値を取得する
        ///</summary>
        ///<param name="section">Sectionで囲まれている文字列</param>
        ///<param name="key">Key=で括られている文字列</param>
        ///<param name="defVal">初期値</param>
		public static string read(string section, string key, string defVal)
		{
			// If the native call throws, for example when kernel32 cannot be loaded, the catch
			// returns defVal.
			try{
				StringBuilder buffer = new StringBuilder(bufferSize);
				GetPrivateProfileString(section, key, defVal, buffer, bufferSize, path);
				return buffer.ToString();
			}
			catch
			{
				return defVal;
			}
		}

		public static void write(string key, int Value)
		{
			write(key, Value.ToString());
		}

		public static void write(string section, string key, int Value)
		{
			write(section, key, Value.ToString());
		}

		public static void write(string key, string Value)
		{
			WritePrivateProfileString("DATA", key, Value, path);
		}

		public static void write(string section, string key, string Value)
		{
			WritePrivateProfileString(section, key, Value, path);
		}
	}
}
