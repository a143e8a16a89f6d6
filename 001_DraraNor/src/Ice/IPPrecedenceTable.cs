using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace DraraNor.Ice
{
	/// <summary>
	/// The default policy table of RFC 6724 (section 2.1): precedence of an address by its longest matching prefix.
	/// IPv4 addresses are looked up as IPv4-mapped IPv6 addresses.
	/// </summary>
	public static class IPPrecedenceTable
	{
		public static readonly Dictionary<string, byte> values = new Dictionary<string, byte>
		{
			{ "::1/128", 50 },
			{ "::/0", 40 },
			{ "::ffff:0:0/96", 35 },
			{ "2002::/16", 30 },
			{ "2001::/32", 5 },
			{ "fc00::/7", 3 },
			{ "::/96", 1 },
			{ "fec0::/10", 1 },
			{ "3ffe::/16", 1 },
		};

		public static byte GetPrecedence(IPAddress address)
		{
			if (address.AddressFamily == AddressFamily.InterNetwork)
				address = address.MapToIPv6();
			byte[] bytes = address.GetAddressBytes();

			int bestLength = -1;
			byte best = 0;
			foreach (KeyValuePair<string, byte> entry in values)
			{
				string[] parts = entry.Key.Split('/');
				byte[] prefix = IPAddress.Parse(parts[0]).GetAddressBytes();
				int length = int.Parse(parts[1]);
				// A prefix replaces the current best only if it is strictly longer. A length of 0
				// skips the bit loop in Matches, so ::/0 matches any address.
				if (length > bestLength && Matches(bytes, prefix, length))
				{
					bestLength = length;
					best = entry.Value;
				}
			}
			return best;
		}

		static bool Matches(byte[] address, byte[] prefix, int length)
		{
			for (int bit = 0; bit < length; bit++)
			{
				// Bits are taken most significant first within each byte. For example, bit 9 tests
				// mask 0x40 of byte 1.
				int mask = 0x80 >> (bit % 8);
				if ((address[bit / 8] & mask) != (prefix[bit / 8] & mask))
					return false;
			}
			return true;
		}
	}
}
