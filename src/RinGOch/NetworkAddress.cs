/*
 * Caches this host's addresses from a DNS lookup of its own name, done once in the static
 * constructor. LocalAddress prefers the first address outside the private IPv4 ranges that
 * IsPrivateAddress tests. IPAddressParse builds an IPAddress from 4 or 16 raw bytes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RinGOch
{
	/// <summary>
	/// NetworkAddress の概要の説明です。
	/// </summary>
	public class NetworkAddress
	{
		private static IPAddress[] _adrs;
		private static DateTime _lastCheck;

		static NetworkAddress()
		{
			NetworkAddress.UpdateLocalAddress();
		}

		private static void UpdateLocalAddress()
		{
			string hostName = Dns.GetHostName();
			IPHostEntry hostInfo = Dns.Resolve(hostName);
			_adrs = hostInfo.AddressList;
			_lastCheck = DateTime.Now;
		}
		
		public static IPAddress LocalAddress
		{
			get
			{
				// Copies the array reference locally, so a background refresh that replaces _adrs
				// does not change this loop.
				IPAddress[] adrs = NetworkAddress._adrs;
				foreach (IPAddress entry in adrs)        
				{
					if (NetworkAddress.IsPrivateAddress(entry) == false)
					{
						return entry;
					}
				}
				// A refresh happens only when no public address is found and the list is over ten
				// minutes old. It runs asynchronously, so this call still returns the old first
				// entry, and an empty list makes adrs[0] throw.
				if (DateTime.Now.Subtract(NetworkAddress._lastCheck).TotalMinutes > 10)
				{
					ThreadStart f = new ThreadStart(NetworkAddress.UpdateLocalAddress);
					f.BeginInvoke(null, null);
				}
				return adrs[0];
			}
		}

		public static bool IsPrivateAddress(IPAddress adrs)
		{
			byte[] a = adrs.GetAddressBytes();
			// Only IPv4 is tested, so any 16-byte IPv6 address counts as not private.
			if (a.Length == 4)
			{
				if (a[0] == 192 && a[1] == 168)
				{
					return true;
				}

				if (a[0] == 172 && (16 <= a[1] && a[1] <= 31))
				{
					return true;
				}

				if (a[0] == 10)
				{
					return true;
				}

				// 169.254 is the link-local range.
				if (a[0] == 169 && a[1] == 254)
				{
					return true;
				}
				return false;
			}
			else
			{
				return false;
			}
		}

		public static IPAddress IPAddressParse(byte[] data)
		{
			if (data.Length == 4)
			{
				return IPAddress.Parse(data[0] + "." + data[1] + "." + data[2] + "." + data[3]);
			}
			else if (data.Length == 16)
			{
				return new IPAddress(data);
			}
			else
			{
				throw new System.Exception();
			}
		}

	}
}
