/*
 * Holds a numeric error code with a text reason, sent as a class digit (the hundreds) and a number
 * from 0 to 99 followed by UTF-8 text; the parsing constructor and SerializeValues are inverses of
 * each other.
 */
using DraraNor;
using System;

namespace DraraNor.Stun
{
    // https://tools.ietf.org/html/rfc3489#section-11.2.9
    public class AttributeErrorCode : Attribute
	{
		public readonly ushort errorCode;
		public readonly string errorMessage;

		public AttributeErrorCode(AttributeType attributeType, ushort errorCode, string errorMessage) : base(attributeType) {
			this.errorCode = errorCode;
			this.errorMessage = errorMessage;
		}

		/* Parse the arguments from a serialized message */
		public AttributeErrorCode(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			// Value layout is two zero bytes, a byte whose low three bits hold the class, a number
			// byte, then text filling the rest of the declared length. Only classes 3 to 6 and
			// numbers up to 99 are accepted, and anything else throws. Example: class 4 and number
			// 20 give 420.
			ushort length = DeserializeLength(buffer, ref offset);
			offset += 2;
			int v = (buffer[offset] & 0x07);
			if (v < 3 || v > 6) {
				throw new ArgumentOutOfRangeException("Received unrecognized error class: " + v);
			}
			offset += 1;
			ushort number = buffer[offset];
			offset += 1;
			if (number > 99) {
				throw new ArgumentOutOfRangeException("Received unrecognized error number: " + number);
			}
			errorCode = (ushort)(v * 100 + number);

			ushort textBytes = (ushort)(length - 4);
			errorMessage = System.Text.Encoding.UTF8.GetString(buffer, offset, textBytes);
			offset += textBytes;
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			// Example: 487 splits into class 4 and number 87 and is written as {0, 0, 4, 87}.
			ushort v = (ushort)(errorCode / 100);
			ushort number = (ushort)(errorCode % 100);

			byte[] serializedErrorCode = new byte[] {
				0,
				0,
				(byte)(v & 0x07),
				(byte)number
			};
			byte[] serializedErrorMessage = System.Text.Encoding.UTF8.GetBytes(errorMessage);

			buffer.Add(serializedErrorCode);
			buffer.Add(serializedErrorMessage);
		}

		public override ushort GetValueSize() {
			return (ushort)(4 + System.Text.Encoding.UTF8.GetBytes(errorMessage).Length);
		}
	}
}
