using DraraNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace DraraNor.Stun
{
    // Just a packaging of raw bytes into an attribute so we can read/write them
    public class AttributeRaw : Attribute
	{
		public readonly System.Collections.ObjectModel.ReadOnlyCollection<byte> value;

		/// <summary>
		/// Array.AsReadOnly wraps the caller's array, so later changes to it show through value.
		/// </summary>
		public AttributeRaw(AttributeType attributeType, byte[] value) : base(attributeType) {
			this.value = Array.AsReadOnly(value);
		}

		/* Parse the arguments from a serialized message */
		public AttributeRaw(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			// Unlike AttributeData, this copies out of the received buffer, so the buffer may be
			// reused afterwards.
			ushort length = DeserializeLength(buffer, ref offset);
			byte[] value = new byte[length];
			Array.Copy(buffer, offset, value, 0, length);
			this.value = Array.AsReadOnly(value);
			offset += length;
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			// ToArray makes a fresh copy on every serialization.
			buffer.Add(new ArraySegment<byte>(value.ToArray()));
		}

		public override ushort GetValueSize() {
			return (ushort)value.Count();
		}
	}
}
