/*
 * Wraps one 64-bit integer as an 8-byte value, which is already a multiple of four and so never
 * padded on write.
 */
using DraraNor;
using System;

namespace DraraNor.Stun
{
    public class AttributeLong : Attribute
	{
		public readonly long value;

		public AttributeLong(AttributeType attributeType, long value) : base(attributeType) {
			this.value = value;
		}

		/* Parse the arguments from a serialized message */
		public AttributeLong(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			ushort length = DeserializeLength(buffer, ref offset);
			// The long is read without checking that the declared length is 8; any padding skipped
			// comes from the declared length.
			value = NetworkUtil.ToLong(buffer, ref offset);
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			buffer.Add(new ArraySegment<byte>(NetworkUtil.GetBytes(value)));
		}

		public override ushort GetValueSize() {
			return 8;
		}
	}
}
