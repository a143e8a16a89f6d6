using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;

namespace DraraNor.Stun {

	/* A STUN message: header plus attributes.
	 * https://tools.ietf.org/html/rfc5389#section-6
	 */
	public class Message : IMessage {

		public const uint FINGERPRINT_XOR = 0x5354554E;

		public MessageHeader header;
		public ReadOnlyCollection<Attribute> attributes;
		public int retryCount; // how many times this request was resent after a 401

		public Message(MessageHeader header, List<Attribute> attributes, int retryCount = 0) {
			this.header = header;
			// The list is copied, and a null list becomes an empty one.
			this.attributes = new List<Attribute>(attributes ?? new List<Attribute>()).AsReadOnly();
			this.retryCount = retryCount;
		}

		public override ReadOnlyByteArray TransactionID { get { return header.transactionID; } }
		public MessageType MessageType { get { return header.messageType; } }
		public MessageClass MessageClass { get { return header.messageType.messageClass; } }
		public MessageMethod MessageMethod { get { return header.messageType.messageMethod; } }

		// Writes the message. MESSAGE-INTEGRITY and FINGERPRINT hash what the buffer holds before them,
		// so the buffer must start with this message.
		public void Serialize(BufferView buffer) {
			int length = 0;
			// The total length is written into the header before any attribute. FINGERPRINT hashes
			// the header as written, so the length must already be final.
			foreach(Attribute a in attributes) length += a.GetSize();
			header.messageLength = (ushort)length;
			header.Serialize(buffer);
			foreach(Attribute a in attributes) a.Serialize(buffer, header.transactionID);
		}

		public T GetAttribute<T>(AttributeType type) where T : Attribute {
			return attributes.FirstOrDefault(a => a.attributeType == type) as T;
		}

		public AttributeErrorCode GetErrorCode() { return GetAttribute<AttributeErrorCode>(AttributeType.ErrorCode); }
		public AttributeString GetUsername() { return GetAttribute<AttributeString>(AttributeType.Username); }
		public AttributeString GetRealm() { return GetAttribute<AttributeString>(AttributeType.Realm); }
		public AttributeString GetNonce() { return GetAttribute<AttributeString>(AttributeType.Nonce); }
		public AttributeXORMappedAddress GetXORMappedAddress() { return GetAttribute<AttributeXORMappedAddress>(AttributeType.XORMappedAddress); }

		/* Replaces the credential attributes: USERNAME, REALM and NONCE (long term, once the realm is known),
		 * then MESSAGE-INTEGRITY and FINGERPRINT. Long term credentials without a realm send nothing, so the
		 * server answers 401 with its realm and nonce.
		 */
		public static void AddCredentials(Credentials c, MessageHeader header, List<Attribute> attributes) {
			// Old credential attributes are removed first, so a request resent after a 401 never
			// carries two of each.
			attributes.RemoveAll(a => a.attributeType == AttributeType.Username || a.attributeType == AttributeType.Realm
				|| a.attributeType == AttributeType.Nonce || a.attributeType == AttributeType.MessageIntegrity
				|| a.attributeType == AttributeType.Fingerprint);

			LongTermCredentials lt = c as LongTermCredentials;
			// No realm yet, so nothing is added. The request goes out unsigned.
			if(lt != null && lt.realm == null) return;

			attributes.Add(c.username);
			if(lt != null) {
				attributes.Add(lt.realm);
				if(lt.nonce != null) attributes.Add(lt.nonce);
			}
			// Order matters: MESSAGE-INTEGRITY hashes everything before it, and FINGERPRINT comes
			// after it and covers it.
			attributes.Add(new AttributeMessageIntegrity(c.hashKey));
			attributes.Add(new AttributeFingerprint());
		}

		// Checks the FINGERPRINT of the message at index, if it has one.
		public static bool HasValidFingerprint(byte[] buffer, int index, int count) {
			int p = index + MessageHeader.SIZE;
			int end = index + count;
			while(p + Attribute.HEADER_SIZE <= end) {
				int i = p;
				ushort type = NetworkUtil.ToUShort(buffer, ref i);
				ushort length = NetworkUtil.ToUShort(buffer, ref i);
				if(type == AttributeType.Fingerprint) {
					if(length != 4 || i + 4 > end) return false;
					// The CRC covers the bytes from the message start up to the FINGERPRINT
					// attribute header.
					return NetworkUtil.ToUInt(buffer, ref i) == (Crc32(buffer, index, p - index) ^ FINGERPRINT_XOR);
				}
				p = i + length + Attribute.GetNumPaddingBytes(length);
			}
			// A message without FINGERPRINT counts as valid. Only a present, wrong one fails.
			return true;
		}

		// HMAC-SHA1 over the message up to the MESSAGE-INTEGRITY attribute found at integrityIndex,
		// with the header length counting up to the end of that attribute.
		public static byte[] ComputeIntegrity(byte[] key, byte[] buffer, int index, int integrityIndex) {
			byte[] text = new byte[integrityIndex - index];
			Array.Copy(buffer, index, text, 0, text.Length);
			// The length counts the attributes before MESSAGE-INTEGRITY plus its 4 byte header and
			// 20 byte value. Example: with no earlier attributes, text is 20 bytes and the length
			// is 24.
			byte[] length = NetworkUtil.GetBytes((ushort)(text.Length - MessageHeader.SIZE + 24));
			text[2] = length[0];
			text[3] = length[1];
			return HMACSHA1.HashData(key, text);
		}

		static uint[] crcTable;

		public static uint Crc32(byte[] buffer, int index, int count) {
			// The table is built lazily. A concurrent first call can only build an identical
			// table.
			if(crcTable == null) {
				uint[] table = new uint[256];
				for(uint n = 0; n < 256; n++) {
					uint c = n;
					// Reflected polynomial 0xEDB88320, the standard CRC-32.
					for(int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
					table[n] = c;
				}
				crcTable = table;
			}
			// Initial value and final XOR are both 0xFFFFFFFF.
			uint crc = 0xFFFFFFFF;
			for(int i = index; i < index + count; i++) crc = crcTable[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
			return crc ^ 0xFFFFFFFF;
		}

		/* MESSAGE-INTEGRITY placeholder, computed when the message is serialized */
		class AttributeMessageIntegrity : Attribute {
			readonly byte[] key;

			public AttributeMessageIntegrity(byte[] key) : base(AttributeType.MessageIntegrity) {
				this.key = key;
			}

			public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
				// The buffer already holds this attribute's 4 byte header, so subtracting
				// HEADER_SIZE gives its start. The length field is rewritten to end at this
				// attribute, ignoring a following FINGERPRINT.
				byte[] sofar = new byte[buffer.Length];
				buffer.CopyToArray(sofar);
				buffer.Add(ComputeIntegrity(key, sofar, 0, sofar.Length - HEADER_SIZE));
			}

			public override ushort GetValueSize() {
				return 20;
			}
		}

		/* FINGERPRINT, computed when the message is serialized; it is always the last attribute */
		class AttributeFingerprint : Attribute {
			public AttributeFingerprint() : base(AttributeType.Fingerprint) {
			}

			public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
				byte[] sofar = new byte[buffer.Length];
				buffer.CopyToArray(sofar);
				// The header length set in Serialize already counts this attribute. The CRC covers
				// every byte before its header.
				buffer.Add(NetworkUtil.GetBytes(Crc32(sofar, 0, sofar.Length - HEADER_SIZE) ^ FINGERPRINT_XOR));
			}

			public override ushort GetValueSize() {
				return 4;
			}
		}
	}
}
