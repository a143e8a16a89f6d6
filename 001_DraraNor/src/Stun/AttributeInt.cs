/*
 * Wraps one 32-bit integer with a fixed value size of 4 bytes, so writing it never adds padding.
 */
using DraraNor;
using System;

namespace DraraNor.Stun
{
    public class AttributeInt : Attribute
	{
		public readonly int value;

		public AttributeInt(AttributeType attributeType, int value) : base(attributeType) {
			this.value = value;
		}

		/* Parse the arguments from a serialized message */
		public AttributeInt(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			ushort length = DeserializeLength(buffer, ref offset);
			// The int is read whatever the declared length says; padding is then taken from that
			// declared length, which is zero when it is 4.
			value = NetworkUtil.ToInt(buffer, ref offset);
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			buffer.Add(new ArraySegment<byte>(NetworkUtil.GetBytes(value)));
		}

		public override ushort GetValueSize() {
			return 4;
		}
	}
}
