using System;
using System.Security.Cryptography;

namespace DraraNor.Stun {

	/* The 2 class bits of the 14 bit message type (C1 at bit 8, C0 at bit 4).
	 * https://tools.ietf.org/html/rfc5389#section-6
	 */
	public class MessageClass {

		public readonly ushort value;

		public static readonly MessageClass Request = new MessageClass(0);
		public static readonly MessageClass Indication = new MessageClass(1);
		public static readonly MessageClass SuccessResponse = new MessageClass(2);
		public static readonly MessageClass ErrorResponse = new MessageClass(3);

		public MessageClass(ushort value) {
			this.value = value;
		}

		// reads the class bits of the message type found at index
		public static MessageClass Parse(byte[] buffer, int index) {
			ushort type = NetworkUtil.ToUShort(buffer, ref index);
			// Example: 0x0111 has bit 8 and bit 4 set, so the class is 3, ErrorResponse. 0x0101
			// gives 2, SuccessResponse.
			return new MessageClass((ushort)(((type >> 7) & 0x2) | ((type >> 4) & 0x1)));
		}

		public override string ToString() {
			switch(value) {
				case 0: return "REQUEST";
				case 1: return "INDICATION";
				case 2: return "SUCCESS RESPONSE";
				// Any value other than 0 to 2 prints as an error response.
				default: return "ERROR RESPONSE";
			}
		}

		public static bool operator ==(MessageClass a, MessageClass b) {
			if(ReferenceEquals(a, b)) return true;
			// The object casts avoid calling this operator again.
			if((object)a == null || (object)b == null) return false;
			return a.value == b.value;
		}
		public static bool operator !=(MessageClass a, MessageClass b) { return !(a == b); }
		public override bool Equals(object obj) { return this == (obj as MessageClass); }
		public override int GetHashCode() { return value; }
	}

	/* The 12 method bits of the message type (M0-M3, M4-M6, M7-M11 around the class bits).
	 * STUN and TURN methods: https://tools.ietf.org/html/rfc5766#section-13
	 */
	public class MessageMethod {

		public readonly ushort value;

		public static readonly MessageMethod Bind = new MessageMethod(0x001);
		public static readonly MessageMethod Allocate = new MessageMethod(0x003);
		public static readonly MessageMethod Refresh = new MessageMethod(0x004);
		public static readonly MessageMethod Send = new MessageMethod(0x006);
		public static readonly MessageMethod Data = new MessageMethod(0x007);
		public static readonly MessageMethod CreatePermission = new MessageMethod(0x008);
		public static readonly MessageMethod ChannelBind = new MessageMethod(0x009);

		public MessageMethod(ushort value) {
			this.value = value;
		}

		// reads the method bits of the message type found at index
		public static ushort ParseMethodValue(byte[] buffer, int index) {
			ushort type = NetworkUtil.ToUShort(buffer, ref index);
			// The class bits 4 and 8 are removed and the method bits are closed up. Example:
			// 0x0113 gives 0x003, Allocate.
			return (ushort)((type & 0x000F) | ((type & 0x00E0) >> 1) | ((type & 0x3E00) >> 2));
		}

		public static bool IsValidMethod(ushort value) {
			// 0x002 and 0x005 are rejected, as is anything above 0x009.
			return value == 0x001 || value == 0x003 || value == 0x004 || (value >= 0x006 && value <= 0x009);
		}

		public override string ToString() {
			switch(value) {
				case 0x001: return "BIND";
				case 0x003: return "ALLOCATE";
				case 0x004: return "REFRESH";
				case 0x006: return "SEND";
				case 0x007: return "DATA";
				case 0x008: return "CREATE PERMISSION";
				case 0x009: return "CHANNEL BIND";
				default: return "METHOD " + value;
			}
		}

		public static explicit operator ushort(MessageMethod m) { return m.value; }

		public static bool operator ==(MessageMethod a, MessageMethod b) {
			if(ReferenceEquals(a, b)) return true;
			if((object)a == null || (object)b == null) return false;
			return a.value == b.value;
		}
		public static bool operator !=(MessageMethod a, MessageMethod b) { return !(a == b); }
		public override bool Equals(object obj) { return this == (obj as MessageMethod); }
		public override int GetHashCode() { return value; }
	}

	public class MessageType {

		public readonly MessageClass messageClass;
		public readonly MessageMethod messageMethod;

		public MessageType(MessageClass messageClass, MessageMethod messageMethod) {
			this.messageClass = messageClass;
			this.messageMethod = messageMethod;
		}

		// the 16 bit type field as written on the wire
		public ushort Value {
			get {
				int m = messageMethod.value;
				int c = messageClass.value;
				// Inverse of the parsing above. Example: Allocate (3) with SuccessResponse (2)
				// gives 0x0103.
				return (ushort)((m & 0x000F) | ((m & 0x0070) << 1) | ((m & 0x0F80) << 2) | ((c & 0x1) << 4) | ((c & 0x2) << 7));
			}
		}
	}

	/* Type, length, magic cookie and 96 bit transaction id.
	 * The transaction id is kept in the reversed byte order that NetworkUtil.ToByteArray gives on
	 * little endian hosts: AttributeXORMappedAddress relies on it for IPv6 addresses.
	 */
	public class MessageHeader {

		public const int SIZE = 20;

		public MessageType messageType;
		public ushort messageLength;
		public ReadOnlyByteArray transactionID;

		// where the header was read from, so credentials can check the raw bytes
		public byte[] buffer;
		/// <summary>
		/// -1 marks a header built locally. Credentials.ValidateMessage rejects such messages.
		/// </summary>
		public int startIndex = -1;

		public MessageHeader(MessageType type, ushort messageLength = 0) {
			this.messageType = type;
			this.messageLength = messageLength;
			byte[] id = new byte[12];
			// Each new request gets a random 12 byte transaction id.
			RandomNumberGenerator.Fill(id);
			this.transactionID = new ReadOnlyByteArray(id);
		}

		/// <summary>
		/// Reuses a known id. This leaves buffer unset and startIndex at -1.
		/// </summary>
		public MessageHeader(MessageType type, ReadOnlyByteArray transactionID) {
			this.messageType = type;
			this.transactionID = transactionID;
		}

		/* Parse the header, bufferIndex points just after the 2 byte type */
		public MessageHeader(MessageType type, byte[] buffer, ref int bufferIndex, int bufferLength) {
			this.messageType = type;
			this.buffer = buffer;
			// The 2 byte type has already been consumed, so the header starts 2 bytes back.
			this.startIndex = bufferIndex - 2;
			messageLength = NetworkUtil.ToUShort(buffer, ref bufferIndex);
			// Anything without the fixed cookie is not parsed as STUN.
			if(NetworkUtil.ToUInt(buffer, ref bufferIndex) != Controller.COOKIE) {
				throw new Exception("Bad magic cookie");
			}
			// bufferLength must be the byte count from the header's start. Otherwise the declared
			// length may be compared against the wrong total.
			if(SIZE + messageLength > bufferLength) {
				throw new Exception("Message length " + messageLength + " exceeds the received bytes");
			}
			// The id is stored in the order ToByteArray gives. Serialize reverses it again on
			// little endian hosts, so the wire bytes survive a read and write.
			transactionID = new ReadOnlyByteArray(NetworkUtil.ToByteArray(buffer, ref bufferIndex, 12));
		}

		public void Serialize(BufferView buffer) {
			buffer.Add(NetworkUtil.GetBytes(messageType.Value));
			buffer.Add(NetworkUtil.GetBytes(messageLength));
			buffer.Add(NetworkUtil.GetBytes(Controller.COOKIE));
			byte[] id = new byte[12];
			transactionID.CopyTo(id, 0);
			// Reversed back to wire order. This must mirror the read in the parsing constructor,
			// or responses would not match their requests.
			if(BitConverter.IsLittleEndian) Array.Reverse(id);
			buffer.Add(id);
		}
	}
}
