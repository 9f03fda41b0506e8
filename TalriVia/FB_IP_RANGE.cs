/*
 * Holds an inclusive address range as two strings, parses them to byte arrays in init, and tests a
 * candidate address's bytes against both bounds byte by byte.
 */
using System;
using System.Net;

namespace TalriVia
{
	public class FB_IP_RANGE
	{
		public string start_address = String.Empty;
		public string stop_address = String.Empty;
		byte[] start_address_bytes = null;
		byte[] stop_address_bytes = null;

		public void init()
		{
			if (start_address != null && start_address != String.Empty)
				start_address_bytes = IPAddress.Parse(start_address).GetAddressBytes();
			if (stop_address != null && stop_address != String.Empty)
				stop_address_bytes = IPAddress.Parse(stop_address).GetAddressBytes();
		}

		public static void init(FB_IP_RANGE ip_range)
		{
			if (ip_range != null)
				ip_range.init();
		}

		/// <summary>
		/// Orders by length first, so every 4-byte address sorts below every 16-byte one; equal
		/// lengths compare byte by byte, e.g. {10,0,0,5} vs {10,0,0,9} gives -4.
		/// </summary>
		public static int compare(byte[] src, byte[] dst)
		{
			if (src.Length == dst.Length)
			{
				for (int i = 0; i < src.Length; i++)
				{
					int cmp = src[i] - dst[i];
					if (cmp != 0) return cmp;
				}
			}
			else return src.Length - dst.Length;
			return 0;
		}

		public bool in_range(byte[] ip_address)
		{
			if (compare(ip_address,start_address_bytes) >= 0 &&
				compare(ip_address,stop_address_bytes) <= 0)
				return true;
			return false;
		}
	}	
}
