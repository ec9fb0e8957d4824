/*
 * Looks for a stored key file whose Modulus section matches that of a given public key, searching
 * the *.dat files in Settings\ManagedThreads under the current directory. Both methods take the
 * text between <Modulus> and </Modulus> using TextUtility.GetMiddleRangeString and compare the
 * strings exactly. One method reports whether a match exists, and the other copies the matching
 * key into a temporary file under trip.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RinGOch
{
	/// <summary>
	/// KeyTools の概要の説明です。
	/// </summary>
	public class KeyTools
	{
		public static bool ExistsManageKey(string publicKey)
		{
			string p;
			return KeyTools.ExistsManageKey(publicKey, out p);
		}

		public static bool ExistsManageKey(string publicKey, out string privateKey)
		{
			// Cleared first and then overwritten by each file read, so on a match it holds that
			// file's full text.
			privateKey = "";
			try
			{
				publicKey = TextUtility.GetMiddleRangeString(publicKey, "<Modulus>", "</Modulus>");
				// GetFiles throws when the folder is missing, and the outer catch turns that into
				// false.
				string[] files = System.IO.Directory.GetFiles(System.IO.Path.Combine(System.Environment.CurrentDirectory, @"Settings\ManagedThreads\"), "*.dat");
				foreach (string file in files)
				{
					// Failures on a single file are swallowed, so one unreadable file does not
					// stop the scan.
					try
					{
						using (StreamReader sr = new StreamReader(file))
						{
							privateKey = sr.ReadToEnd();
							string pub = TextUtility.GetMiddleRangeString(privateKey, "<Modulus>", "</Modulus>");
							if (pub == publicKey)
							{
								return true;
							}
						}
					}
					catch
					{
					}
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		public static string CopyTempTrip(string publicKey, WebHeaderInfo info)
		{
			publicKey = TextUtility.GetMiddleRangeString(publicKey, "<Modulus>", "</Modulus>");
			string[] files = new string[0];
			if (System.IO.Directory.Exists(System.IO.Path.Combine(System.Environment.CurrentDirectory, @"Settings\ManagedThreads\")))
			{
				files = System.IO.Directory.GetFiles(System.IO.Path.Combine(System.Environment.CurrentDirectory, @"Settings\ManagedThreads\"), "*.dat");
			}	
			// The destination is trip\blogtemp_<GUID>.xml. If writing fails, the catch moves on to
			// the next file, and a return of "" means no file was written.
			string dest = System.IO.Path.Combine(System.Environment.CurrentDirectory, "trip\\blogtemp_" + info.GUID.ToString() + ".xml");
			foreach (string file in files)
			{
				try
				{
					using (StreamReader sr = new StreamReader(file))
					{
						// The first line is skipped and neither compared nor copied, unlike
						// ExistsManageKey, which reads the whole file.
						string str = sr.ReadLine();
						string pem = sr.ReadToEnd();
						string pub = TextUtility.GetMiddleRangeString(pem, "<Modulus>", "</Modulus>");
						if (pub == publicKey)
						{
							using (StreamWriter sw = new StreamWriter(dest))
							{
								sw.WriteLine(pem);
							}
							return dest;
						}
					}
				}
				catch
				{
				}
			}
			return "";
		}
	}
}
