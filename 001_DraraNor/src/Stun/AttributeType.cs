/*
 * Names STUN attribute type codes as shared instances and turns raw buffer bytes into the matching
 * Attribute subclass. Instances compare by their ushort value rather than by reference, so a type
 * made from a parsed number equals the static field with the same code. The implicit conversion to
 * ushort is what Attribute.Serialize uses to write the type bytes.
 */
using DraraNor;
using System;

namespace DraraNor.Stun
{
	// https://tools.ietf.org/html/rfc5389#section-18.2
	public class AttributeType
    {
		public const ushort SIZE = 2; //size in bytes of attribute type (ushort)

		#region FIELDS

		private const ushort MAPPED_ADDRESS = 0x0001;
		private const ushort USERNAME = 0x0006;
		private const ushort MESSAGE_INTEGRITY = 0x0008;
		private const ushort ERROR_CODE = 0x0009;
		private const ushort UNKNOWN_ATTRIBUTES = 0x000a;
		private const ushort REALM = 0x0014;
		private const ushort NONCE = 0x0015;
		private const ushort XOR_MAPPED_ADDRESS = 0x0020;
		private const ushort SOFTWARE = 0x8022;
		private const ushort ALTERNATE_SERVER = 0x8023;
		private const ushort FINGERPRINT = 0x8028;
		private const ushort CHANGE_REQUEST = 0x0003;
		private const ushort PADDING = 0x0026;
		private const ushort RESPONSE_PORT = 0x0027;
		private const ushort RESPONSE_ORIGIN = 0x802b;
		private const ushort OTHER_ADDRESS = 0x802c;
		private const ushort ORIGIN = 0x802f;

		#endregion
		#region INSTANCES

		public static readonly AttributeType MappedAddress = new AttributeType(MAPPED_ADDRESS);
		public static readonly AttributeType Username = new AttributeType(USERNAME);
		public static readonly AttributeType MessageIntegrity = new AttributeType(MESSAGE_INTEGRITY);
		public static readonly AttributeType ErrorCode = new AttributeType(ERROR_CODE);
		public static readonly AttributeType UnknownAttributes = new AttributeType(UNKNOWN_ATTRIBUTES);
		public static readonly AttributeType Realm = new AttributeType(REALM);
		public static readonly AttributeType Nonce = new AttributeType(NONCE);
		public static readonly AttributeType XORMappedAddress = new AttributeType(XOR_MAPPED_ADDRESS);
		public static readonly AttributeType ChangeRequest = new AttributeType(CHANGE_REQUEST);
		public static readonly AttributeType Padding = new AttributeType(PADDING);
		public static readonly AttributeType ResponsePort = new AttributeType(RESPONSE_PORT);
		public static readonly AttributeType Software = new AttributeType(SOFTWARE);
		public static readonly AttributeType AlternateServer = new AttributeType(ALTERNATE_SERVER);
		public static readonly AttributeType Fingerprint = new AttributeType(FINGERPRINT);
		public static readonly AttributeType ResponseOrigin = new AttributeType(RESPONSE_ORIGIN);
		public static readonly AttributeType OtherAddress = new AttributeType(OTHER_ADDRESS);
		public static readonly AttributeType Origin = new AttributeType(ORIGIN);

		#endregion

		/// <summary>
		/// The 16-bit code written as the first two bytes of each attribute.
		/// </summary>
		public readonly ushort value;

		public AttributeType(ushort value) {
			this.value = value;
		}

		/// <summary>
		/// Reads the 2-byte type at bufferIndex, then hands the advanced index to the chosen
		/// constructor, which reads the length and value. bufferIndex is passed by value, so the
		/// caller's own index does not move.
		/// </summary>
		public static Attribute CreateAttribute(byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID) {
			AttributeType type = (AttributeType)NetworkUtil.ToUShort(buffer, ref bufferIndex);
			switch (type.value) {
				case USERNAME:
				case REALM:
				case NONCE:
				case SOFTWARE:
				case ORIGIN:
					// Text-valued types become AttributeString.
					return new AttributeString(type, buffer, ref bufferIndex);
				case MESSAGE_INTEGRITY:
				case FINGERPRINT:
					// Message integrity and fingerprint keep their bytes uninterpreted as
					// AttributeRaw.
					return new AttributeRaw(type, buffer, ref bufferIndex);
				case XOR_MAPPED_ADDRESS:
					return new AttributeXORMappedAddress(type, buffer, ref bufferIndex, transactionID);
				case MAPPED_ADDRESS:
				case ALTERNATE_SERVER:
					// These, and other address below, use the non-XOR address parser.
					return new AttributeMappedAddress(type, buffer, ref bufferIndex, transactionID);
				case ERROR_CODE:
					return new AttributeErrorCode(type, buffer, ref bufferIndex);
				case OTHER_ADDRESS:
					return new AttributeMappedAddress(type, buffer, ref bufferIndex, transactionID);
				case CHANGE_REQUEST:
				case UNKNOWN_ATTRIBUTES:
				case PADDING:
				case RESPONSE_PORT:
				case RESPONSE_ORIGIN:
					// These known types, change request included, are kept as raw bytes rather
					// than decoded.
					return new AttributeRaw(type, buffer, ref bufferIndex);
				default:
					// Unknown codes are logged but still parsed as raw bytes, so reading can go on
					// past them.
					Logger.Log("Unknown attribute type: " + type.value);
					return new AttributeRaw(type, buffer, ref bufferIndex);
			}
		}

		#region OPERATORS
		public static implicit operator ushort(AttributeType a) { return a.value; }
		public static explicit operator AttributeType(ushort a) { return new AttributeType(a); }

		/// <summary>
		/// Equality looks only at the numeric code.
		/// </summary>
		public static bool operator ==(AttributeType a, AttributeType b) { return a.value == b.value; }
		public static bool operator !=(AttributeType a, AttributeType b) { return a.value != b.value; }
		public override bool Equals(object obj) {
			AttributeType o = obj as AttributeType;
			return ((object)o != null && value == o.value);
		}
		public override int GetHashCode() {
			// The hash is built from the code alone, so equal codes hash equally, in line with
			// Equals.
			return -1584136870 + value.GetHashCode();
		}
		#endregion
	}
}
