/*
 * Carries a text value whose size is its UTF-8 byte count rather than its character count, so
 * multibyte characters change the size and the padding.
 */
using DraraNor;
using System;
using System.Text;

namespace DraraNor.Stun
{
    public class AttributeString : Attribute
	{
		public readonly string value;

		public AttributeString(AttributeType attributeType, string value) : base(attributeType) {
			this.value = value;
		}

		/* Parse the arguments from a serialized message */
		public AttributeString(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			ushort length = DeserializeLength(buffer, ref offset);
			// Example: a declared length of 5 reads five bytes of text, then skips 3 padding bytes
			// to reach the next 4-byte boundary.
			value = Encoding.UTF8.GetString(buffer, offset, length);
			offset += length;
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			buffer.Add(new ArraySegment<byte>(Encoding.UTF8.GetBytes(value)));
		}

		public override ushort GetValueSize() {
			return (ushort)Encoding.UTF8.GetBytes(value).Length;
		}
	}
}
