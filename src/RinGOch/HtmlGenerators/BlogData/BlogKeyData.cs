/*
 * Wraps a manager key file encrypted under a user:pass string. Encode writes a random 16-byte salt
 * followed by the AES ciphertext. Decode takes the salt from the first 16 bytes and decrypts the
 * rest. Both sides get their AES settings from CreateAes, so the same string and salt give the
 * same key and IV.
 */
using System.IO;
using System.Security.Cryptography;

namespace RinGOch.HtmlGenerators
{
	/// <summary>
	/// 登録パスワードで暗号化した管理鍵ファイルです。ファイル名 "key"、データ = salt(16) + AES暗号文。
	/// </summary>
	public class BlogKeyData : BlogPostData
	{
		byte[] _data;

		public BlogKeyData(byte[] data)
		{
			_data = data;
		}

		/// <summary>
		/// 鍵ファイルを "user:pass" で暗号化します。
		/// </summary>
		public static byte[] Encode(byte[] keyFile, string userpass)
		{
			byte[] salt = new byte[16];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);

			using (MemoryStream ms = new MemoryStream())
			{
				// The salt is written in clear ahead of the ciphertext so that Decode can rebuild
				// the key.
				ms.Write(salt, 0, salt.Length);
				using (Aes aes = CreateAes(userpass, salt))
				using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
				{
					cs.Write(keyFile, 0, keyFile.Length);
				}
				// Disposing the CryptoStream writes the final padded block first. ToArray still
				// works after the MemoryStream is closed.
				return ms.ToArray();
			}
		}

		/// <summary>
		/// "user:pass" で復号します。パスワードが違えば例外になるか、でたらめなバイト列が返ります。
		/// </summary>
		public byte[] Decode(string userpass)
		{
			byte[] salt = new byte[16];
			// Data shorter than 16 bytes makes Array.Copy throw.
			System.Array.Copy(_data, salt, 16);

			using (Aes aes = CreateAes(userpass, salt))
			using (ICryptoTransform dec = aes.CreateDecryptor())
			{
				return dec.TransformFinalBlock(_data, 16, _data.Length - 16);
			}
		}

		static Aes CreateAes(string userpass, byte[] salt)
		{
			Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(userpass, salt, 1000);
			Aes aes = Aes.Create();
			// Both values come from one derived byte stream, the first 32 bytes for the key and
			// the next 16 for the IV. Reordering these calls would change both values.
			aes.Key = kdf.GetBytes(32);
			aes.IV = kdf.GetBytes(16);
			return aes;
		}
	}
}
