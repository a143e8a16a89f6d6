/*
 * Stores a port, raw address bytes and their family, built from an IPAddress or parsed from a
 * buffer. SerializeValues writes a reserved byte and a family code, then calls the virtual
 * SerializePort and SerializeIPAddress or SerializeIPv6Address, so a subclass can change how port
 * and address are encoded while keeping the layout. Any family other than IPv4 is sized and
 * written in the 16-byte form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DraraNor.Stun
{
    public class AttributeMappedAddress : Attribute
	{
		public readonly ushort port;
		public readonly System.Collections.ObjectModel.ReadOnlyCollection<byte> addressBytes;
		public readonly AddressFamily addressFamily;

		/// <summary>
		/// Each access builds a new IPAddress from a fresh copy of the stored bytes.
		/// </summary>
		public IPAddress IPAddress { get { return new IPAddress(addressBytes.ToArray()); } }
		public IPEndPoint IPEndPoint { get { return new IPEndPoint(IPAddress, port); } }

		public AttributeMappedAddress(AttributeType attributeType, ushort port, IPAddress ipAddress) : base(attributeType) {
			this.addressBytes = Array.AsReadOnly(ipAddress.GetAddressBytes());
			this.addressFamily = ipAddress.AddressFamily;
			this.port = port;
		}

		/* Parse the arguments from a serialized message */
		public AttributeMappedAddress(AttributeType type, byte[] buffer, ref int offset, ReadOnlyByteArray transactionID) : base(type) {
			// Parsing expects offset at the length field, followed by 1 reserved byte, 1 family
			// byte, a 2-byte port, then 4 or 16 address bytes.
			DeserializeLength(buffer, ref offset);
			offset += 1; // skip 1 unused byte
			byte family = buffer[offset];
			offset += 1;
			// DeserializePort takes the offset by value, so it is moved forward here by hand.
			this.port = DeserializePort(buffer, offset);
			offset += 2;

			IPAddress addr;
			// Family 1 means IPv4 and 2 means IPv6; any other value throws.
			if (family == 0x01) {
				this.addressFamily = AddressFamily.InterNetwork;
				addr = DeserializeIP(buffer, offset);
				offset += 4;
			}
			else if (family == 0x02) {
				this.addressFamily = AddressFamily.InterNetworkV6;
				addr = DeserializeIPv6(buffer, offset, transactionID);
				offset += 16;
			}
			else {
				throw new Exception("Received invalid IP Family");
            }
			this.addressBytes = Array.AsReadOnly(addr.GetAddressBytes());
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			if (addressFamily == AddressFamily.InterNetwork) {
				// These two bytes are the reserved zero and the family code, matching what the
				// parser reads.
				buffer.Add(new ArraySegment<byte>(new byte[] { 0x0, 0x1 }));
				SerializePort(buffer);
				SerializeIPAddress(buffer);
			}
			else {
				buffer.Add(new ArraySegment<byte>(new byte[] { 0x0, 0x2 }));
				SerializePort(buffer);
				SerializeIPv6Address(buffer, transactionID);
			}
		}

		public static ushort DeserializePort(byte[] buffer, int offset) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
			return NetworkUtil.ToUShort(buffer, ref offset);
		}

		public static IPAddress DeserializeIP(byte[] buffer, int offset) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
			return NetworkUtil.ToIPAddress(buffer, ref offset, System.Net.Sockets.AddressFamily.InterNetwork);
		}

		public static IPAddress DeserializeIPv6(byte[] buffer, int offset, ReadOnlyByteArray transactionID) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
			return null;
		}

		public virtual void SerializePort(BufferView buffer) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
			buffer.Add(new ArraySegment<byte>(NetworkUtil.GetBytes(port)));
		}

		public virtual void SerializeIPAddress(BufferView buffer) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
			buffer.Add(new ArraySegment<byte>(addressBytes.ToArray()));
		}

		public virtual void SerializeIPv6Address(BufferView buffer, ReadOnlyByteArray transactionID) {
			Logger.Log("Attempting to use non-XOR mapped address. This should not happen.", Logger.Level.Fatal);
		}

		public override ushort GetValueSize() {
			// Four bytes cover reserved, family and port, plus 4 for IPv4 or 16 otherwise: 8 or 20
			// in all, both multiples of four.
			ushort size = 4;
			if (addressFamily == AddressFamily.InterNetwork)
				size += 4;
			else
				size += 16;
			return size;
		}
	}
}
