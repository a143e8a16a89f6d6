/*
 * Static helpers for network data. String parsers build IPEndPoint and Guid values; the To*
 * readers copy a fixed-width field from a buffer, advance the ref index past it and convert from
 * big-endian order, while the GetBytes overloads write numbers big-endian. Other helpers map and
 * detect IPv4-mapped IPv6 addresses, pick a free UDP port, make random strings and log hex or bit
 * dumps through Logger.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraraNor
{
	public static class NetworkUtil
	{
		private static Random random = new Random();

		/// <summary>
		/// Splits at the last colon: the tail is the port, which must fit in a ushort, and the
		/// head, which may itself contain colons as in unbracketed IPv6, is parsed as the address.
		/// </summary>
		public static IPEndPoint ParseEndPoint(string endPointStr)
		{
			String[] split = endPointStr.Split(new char[]{':'});
			string port = split[split.Length-1];
			string ip = endPointStr.Substring(0,endPointStr.Length-port.Length-1);
			IPAddress addr = IPAddress.Parse(ip);
			ushort portNum = ushort.Parse(port);
			return new IPEndPoint(addr, portNum);
		}

		/// <summary>
		/// Removes dashes and reads the hex as fields of 8, 4, 4, 4 and 12 digits; the 4-digit
		/// field is split into two bytes and the 12-digit one into six, high byte first, and all go
		/// to the Guid constructor in that order.
		/// </summary>
		public static Guid ParseGuid(string guidString)
		{
			Int32 j;
			Int64 k;
			UInt32 d;
			UInt16 e, f;
			Byte g, h, j2, k2, l, m, n, o;
			string hex = guidString.Replace("-", "");
			int index = 0;
			d =			Convert.ToUInt32(hex.Substring(index, 4 * 2), 16);	index += 4 * 2;
			e =			Convert.ToUInt16(hex.Substring(index, 2 * 2), 16);	index += 2 * 2;
			f =			Convert.ToUInt16(hex.Substring(index, 2 * 2), 16);	index += 2 * 2;
			j =         Convert.ToUInt16(hex.Substring(index, 2 * 2), 16);	index += 2 * 2;
			k =         Convert.ToInt64(hex.Substring(index, 6 * 2), 16);
			g = (byte)(j >> 8);
			h = (byte)(j);
			j = (int)(k >> 32);
			j2 = (byte)(j >> 8);
			k2 = (byte)(j);
			j = (int)(k);
			l = (byte)(j >> 24);
			m = (byte)(j >> 16);
			n = (byte)(j >> 8);
			o = (byte)(j);
			return new Guid(d, e, f, g, h, j2, k2, l, m, n, o);
		}

		/// <summary>
		/// With more than two colon-separated parts, all but the last are rejoined with colons as
		/// the address, so five parts give the first four. NumberStyles.None rejects signs and
		/// spaces in the port; bad input throws FormatException.
		/// </summary>
		public static IPEndPoint ParseIPEndPoint(string endPoint)
		{
			string[] ep = endPoint.Split(new char[] { ':' });
			if (ep.Length < 2) throw new FormatException("Invalid endpoint format");
			IPAddress ip;
			if (ep.Length > 2)
			{
				if (!IPAddress.TryParse(string.Join(":", ep, 0, ep.Length - 1), out ip))
				{
					throw new FormatException("Invalid ip-adress");
				}
			}
			else
			{
				if (!IPAddress.TryParse(ep[0], out ip))
				{
					throw new FormatException("Invalid ip-adress");
				}
			}
			int port;
			if (!Int32.TryParse(ep[ep.Length - 1], System.Globalization.NumberStyles.None, System.Globalization.NumberFormatInfo.CurrentInfo, out port))
			{
				throw new FormatException("Invalid port");
			}
			return new IPEndPoint(ip, port);
		}

		/// <summary>
		/// Binding to port 0 lets the operating system choose a free UDP port; the socket is closed
		/// on return, so the port is reported but not held.
		/// </summary>
		public static ushort GetRandomPort()
		{
			ushort port = 0;
			using (Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
			{
				s.Bind(new IPEndPoint(IPAddress.Any, 0));
				port = (ushort)((IPEndPoint)s.LocalEndPoint).Port;
			}
			return port;
		}

		/// <summary>
		/// Each of the length characters is drawn from 26 uppercase letters and 10 digits using the
		/// shared Random.
		/// </summary>
		public static string RandomString(int length)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			return new string(Enumerable.Repeat(chars, length)
				.Select(s => s[random.Next(s.Length)]).ToArray());
		}

		/// <summary>
		/// Builds the mapped form through text: the dotted IPv4 form is prefixed with "::ffff:" and
		/// parsed back as IPv6.
		/// </summary>
		public static IPAddress MapToIPv6(this IPAddress addr)
		{
			if (addr.AddressFamily != AddressFamily.InterNetwork) throw new ArgumentException("Must pass an IPv4 address to MapToIPv6");
			
			string ipv4 = addr.ToString();
			return IPAddress.Parse("::ffff:" + ipv4);
		}

		/// <summary>
		/// True only for IPv6 addresses whose text starts with one of three spellings of the mapped
		/// prefix and ends in a part that parses as IPv4; any exception during the check yields
		/// false.
		/// </summary>
		public static bool IsIPv4MappedToIPv6(this IPAddress addr)
		{
			bool v6 = addr.AddressFamily == AddressFamily.InterNetworkV6;
			bool v6as4 = false;
			try
			{
				v6as4 =
					(addr.ToString().StartsWith("0000:0000:0000:0000:0000:ffff:") ||
						addr.ToString().StartsWith("0:0:0:0:0:ffff:") ||
						addr.ToString().StartsWith("::ffff:")) &&
					IPAddress.Parse(addr.ToString().Substring(addr.ToString().LastIndexOf(":") + 1)).AddressFamily == AddressFamily.InterNetwork;
			}
			catch
			{
				return false;
			}
			return v6 && v6as4;
		}

		public static IPAddress ToIPV4Address(byte[] buffer, ref int bufferIndex)
		{
			byte[] addressBytes = new byte[4];
			Array.Copy(buffer, bufferIndex, addressBytes, 0, 4);
			bufferIndex += 4;

			return new IPAddress(addressBytes);
		}

		/// <summary>
		/// Reads 4 bytes for InterNetwork or 16 for InterNetworkV6, kept in buffer order because
		/// addresses are already in network order; other families throw.
		/// </summary>
		public static IPAddress ToIPAddress(byte[] buffer, ref int bufferIndex, AddressFamily addressFamily = AddressFamily.InterNetwork)
		{
			if (addressFamily == AddressFamily.InterNetwork)
			{
				return ToIPV4Address(buffer, ref bufferIndex);
			}
			else if (addressFamily == AddressFamily.InterNetworkV6)
			{
				return ToIPV6Address(buffer, ref bufferIndex);
			}
			else
			{
				throw new Exception("Unsupported address family: " + addressFamily);
			}
		}

		public static IPAddress ToIPV6Address(byte[] buffer, ref int bufferIndex)
		{
			byte[] addressBytes = new byte[16];
			Array.Copy(buffer, bufferIndex, addressBytes, 0, 16);
			bufferIndex += 16;

			return new IPAddress(addressBytes);
		}

		/// <summary>
		/// BitConverter reads in machine order and NetworkToHostOrder swaps on little-endian hosts,
		/// so the field is read big-endian: bytes 0x01 0x02 give 258. The unsigned and wider
		/// readers below work the same way through casts.
		/// </summary>
		public static short ToShort(byte[] buffer, ref int bufferIndex)
		{
			short result = BitConverter.ToInt16(buffer, bufferIndex);
			bufferIndex += 2;

			return IPAddress.NetworkToHostOrder(result);
		}

		public static ushort ToUShort(byte[] buffer, ref int bufferIndex)
		{
			ushort result = BitConverter.ToUInt16(buffer, bufferIndex);
			bufferIndex += 2;

			return (ushort)IPAddress.NetworkToHostOrder((short)result);
		}

		public static int ToInt(byte[] buffer, ref int bufferIndex)
		{
			int result = BitConverter.ToInt32(buffer, bufferIndex);
			bufferIndex += 4;

			return IPAddress.NetworkToHostOrder(result);
		}

		public static uint ToUInt(byte[] buffer, ref int bufferIndex)
		{
			uint result = BitConverter.ToUInt32(buffer, bufferIndex);
			bufferIndex += 4;

			return (uint)IPAddress.NetworkToHostOrder((int)result);
		}

		public static long ToLong(byte[] buffer, ref int bufferIndex)
		{
			long result = BitConverter.ToInt64(buffer, bufferIndex);
			bufferIndex += 8;

			return IPAddress.NetworkToHostOrder(result);
		}

		public static ulong ToULong(byte[] buffer, ref int bufferIndex)
		{
			ulong result = BitConverter.ToUInt64(buffer, bufferIndex);
			bufferIndex += 8;

			return (ulong)IPAddress.NetworkToHostOrder((long)result);
		}

		/// <summary>
		/// Unlike the number readers, this returns the bytes reversed on little-endian hosts, so
		/// the last buffer byte comes first.
		/// </summary>
		public static byte[] ToByteArray(byte[] buffer, ref int index, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(buffer, index, result, 0, length);
			index += length;
			if (BitConverter.IsLittleEndian) Array.Reverse(result);
			return result;
		}

		/// <summary>
		/// Reverses all 16 bytes on little-endian hosts, undoing GetBytes(Guid), so a Guid written
		/// by GetBytes reads back unchanged on such a host.
		/// </summary>
		public static Guid ToGuid(byte[] buffer, ref int index)
		{
			byte[] guidBytes = new byte[16];
			Array.Copy(buffer, index, guidBytes, 0, 16);
			index += 16;
			if (BitConverter.IsLittleEndian) Array.Reverse(guidBytes);
			return new Guid(guidBytes);
		}

		public static byte[] GetBytes(Guid guid)
		{
			byte[] bytes = guid.ToByteArray();
			if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
			return bytes;
		}

		public static byte[] GetBytes(IPAddress ipAddress)
		{
			byte[] bytes = ipAddress.GetAddressBytes(); // this is already in network byte order and thus should NOT be flipped
			return bytes;
		}

		/// <summary>
		/// Swaps to network order before BitConverter writes machine order, giving big-endian
		/// bytes: 258 becomes 0x00 0x00 0x01 0x02.
		/// </summary>
		public static byte[] GetBytes(int thing)
		{
			thing = IPAddress.HostToNetworkOrder(thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}

		public static byte[] GetBytes(uint thing)
		{
			thing = (uint)IPAddress.HostToNetworkOrder((int)thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}

		public static byte[] GetBytes(short thing)
		{
			thing = IPAddress.HostToNetworkOrder(thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}

		public static byte[] GetBytes(ushort thing)
		{
			thing = (ushort)IPAddress.HostToNetworkOrder((short)thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}

		public static byte[] GetBytes(long thing)
		{
			thing = IPAddress.HostToNetworkOrder(thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}

		public static byte[] GetBytes(ulong thing)
		{
			thing = (ulong)IPAddress.HostToNetworkOrder((long)thing);
			byte[] bytes = BitConverter.GetBytes(thing);
			return bytes;
		}
		
		/// <summary>
		/// Writes one character per bit in BitArray order, which for arrays built from bytes is
		/// lowest bit first: byte 0x01 gives "10000000".
		/// </summary>
		public static string ToBitString(this BitArray bits)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < bits.Count; i++)
			{
				char c = bits[i] ? '1' : '0';
				sb.Append(c);
			}
			return sb.ToString();
		}

		public static void PrintBytes(byte[] bytes, int offset = 0, int length = -1)
		{
			Logger.Log(ToByteString(bytes, offset, length));
		}

		/// <summary>
		/// length -1 means through the end of the array; each byte becomes two lowercase hex
		/// digits.
		/// </summary>
		public static string ToByteString(byte[] bytes, int offset = 0, int length = -1)
		{
			if (length == -1) length = bytes.Length - offset;
			StringBuilder sb = new StringBuilder();
			for (int i = offset; i < offset + length; i++)
			{
				sb.Append(bytes[i].ToString("x2").ToLower());
			}
			return sb.ToString();
		}
		
		public static void PrintBits(byte[] bytes)
		{
			BitArray bits = new BitArray(bytes);
			Logger.Log(bits.ToBitString());
		}
		
		public static void PrintBits(byte[] bytes, int offset, int length)
		{
			byte[] subArray = new byte[length];
			Array.Copy(bytes, offset, subArray, 0, length);
			BitArray bits = new BitArray(subArray);
			Logger.Log(bits.ToBitString());
		}
	}
}
