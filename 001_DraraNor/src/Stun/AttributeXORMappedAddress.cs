/*
 * Encodes a mapped address with its port and address XORed against key bytes, keeping the base
 * layout and overriding only the port and address encoders. The parsing constructor decodes port
 * and address inside the base constructor call, then its body only reads the length to skip the
 * value and padding.
 */
using System;
using System.Linq;
using System.Net;

namespace DraraNor.Stun
{
    public class AttributeXORMappedAddress : AttributeMappedAddress
	{
		public AttributeXORMappedAddress(AttributeType attributeType, ushort port, IPAddress ipAddress) : base(attributeType, port, ipAddress) {
		}

		/* Parse the arguments from a serialized message */
		public AttributeXORMappedAddress(AttributeType type, byte[] buffer, ref int offset, ReadOnlyByteArray transactionID) : base(
			type,
			AttributeXORMappedAddress.DeserializePort(buffer, offset + 4),
			(buffer[offset + 3] == 0x01 ? DeserializeIP(buffer, offset + 6) : DeserializeIPv6(buffer, offset + 6, transactionID))) {
			// In the base call above, offsets are relative to the length field: family at +3, port
			// at +4, address at +6; any family other than 1 is decoded as IPv6.
			int length = DeserializeLength(buffer, ref offset);
			offset += length;
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializePort(BufferView buffer) {
			// Example: port 3478 (0x0D96) becomes 0x0D96 ^ 0x2112 = 0x2C84; DeserializePort
			// applies the same XOR to undo it.
			ushort xorPort = (ushort)(port ^ 0x2112);
			byte[] serializedPort = NetworkUtil.GetBytes(xorPort);
			buffer.Add(new ArraySegment<byte>(serializedPort));
		}

		public override void SerializeIPAddress(BufferView buffer) {
			byte[] ipAddr = addressBytes.ToArray();

			// Get the cookie in bytes
			ReadOnlyByteArray cookie = Controller.COOKIE_BYTES_N;
			for (int i = 0; i < ipAddr.Length; i++) {
				ipAddr[i] = (byte)(ipAddr[i] ^ cookie[i]);
			}

			buffer.Add(new ArraySegment<byte>(ipAddr));
		}

		public override void SerializeIPv6Address(BufferView buffer, ReadOnlyByteArray transactionID) {
			byte[] cookie = new byte[16];
			byte[] ipAddr = new byte[16];
			byte[] val = addressBytes.ToArray();
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(val);
			}

			// The 16-byte key is the transaction ID followed by COOKIE_BYTES. On little-endian
			// hosts the reversals before and after the XOR mean address byte j meets key byte 15 -
			// j.
			int p = 0;
			for (; p < transactionID.Count; p++) {
				cookie[p] = transactionID[p];
			}
			for (; p < cookie.Length; p++) {
				cookie[p] = Controller.COOKIE_BYTES[p - transactionID.Count];
			}

			p = 0;
			for (; p < val.Length; p++) {
				ipAddr[p] = (byte)(val[p] ^ cookie[p]);
			}
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(ipAddr);
			}

			buffer.Add(new ArraySegment<byte>(ipAddr));
		}

		public static ushort DeserializePort(byte[] buffer, int offset) {
			ushort xorPort = NetworkUtil.ToUShort(buffer, ref offset);
			return (ushort)(xorPort ^ 0x2112);
		}

		/*
		 * 
		 * Note this cannot be applied to full IPv6 addresses!
		 * https://tools.ietf.org/html/rfc5389#section-15.2
		 * 
		 */
		public static IPAddress DeserializeIP(byte[] buffer, int offset) {
			// On a little-endian host, IPAddress(long) keeps the wire byte order of the bytes read
			// here.
			uint ip = BitConverter.ToUInt32(buffer, offset);
			offset += 4;
			ip = ip ^ Controller.COOKIE_N;
			return new IPAddress(ip);
		}

		/*
         * 
		 *  https://tools.ietf.org/html/rfc5389#section-15.2
		 * 
		 */
		public static IPAddress DeserializeIPv6(byte[] buffer, int offset, ReadOnlyByteArray transactionID) {
			byte[] cookie = new byte[16];
			byte[] ipAddr = new byte[16];
			Array.Copy(buffer, offset, ipAddr, 0, ipAddr.Length);
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(ipAddr);
			}

			// Same key and reversals as SerializeIPv6Address, so decoding undoes encoding.
			int p = 0;
			for (; p < transactionID.Count; p++) {
				cookie[p] = transactionID[p];
			}
			for (; p < cookie.Length; p++) {
				cookie[p] = Controller.COOKIE_BYTES[p - transactionID.Count];
			}

			p = 0;
			for (; p < ipAddr.Length; p++) {
				ipAddr[p] = (byte)(ipAddr[p] ^ cookie[p]);
			}
			if (BitConverter.IsLittleEndian) {
				Array.Reverse(ipAddr);
			}

			offset += 16;
			return new IPAddress(ipAddr);
		}
	}
}
