/*
 * Orders byte arrays for the non-generic IComparer. A null first argument ranks lower and a null
 * second argument ranks higher. A longer array ranks higher, and arrays of equal length are
 * compared byte by byte from the last index down. For example, {1,2} against {2,1} returns 1.
 */
using System.Collections;

namespace RinGOch
{
	/// <summary>
	/// <br/>バイト配列を比較するIComparer。
	/// </summary>
	public class ByteArrayComparer : IComparer
	{
		public int Compare (
			object x,
			object y) {
			
			return ByteArrayComparer.Compare(
				(byte[])x,
				(byte[])y);
		}

		public static int Compare (byte[] x,byte[] y) {
			if (x == null)
			{
				return -1;
			}
			if (y == null)
			{
				return 1;
			}

			if (x.Length > y.Length)
			{
				return 1;
			}
			if (x.Length < y.Length)
			{
				return -1;
			}

			for (int i = x.Length - 1; i >= 0; --i)
			{
				if (x[i] > y[i])
				{
					return 1;
				}
				if (x[i] < y[i])
				{
					return -1;
				}
			}

			return 0;
		}
	}
}
