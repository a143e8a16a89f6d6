using DraraNor;
using System;
using System.Text;

namespace DraraNor.Stun
{
    /* OBJECT: StunAttribute
     * A base STUN protocol attribute that can be added to a STUN message
     */
    public class Attribute
	{
		
		// Universal sizing attribute for all attributes is 4 bytes = 32 bits (1 uint)
		public const int HEADER_SIZE = 4; 

		public readonly AttributeType attributeType;

		public Attribute(AttributeType type) {
			this.attributeType = type;
		}

		/// <summary>
		/// Advances the read position past the 2-byte type field; the type itself has already been
		/// read by the caller.
		/// </summary>
		public Attribute(AttributeType type, ref int offset) {
			this.attributeType = type;
			offset += 2;
		}

		public static ushort DeserializeLength(byte[] buffer, ref int offset) {
			return NetworkUtil.ToUShort(buffer, ref offset);
		}

		/// <summary>
		/// Attribute values are padded to a 4-byte boundary, e.g. length 5 needs 3 padding bytes
		/// and length 8 needs none.
		/// </summary>
		public static ushort GetNumPaddingBytes(int length) {
			int numPaddingBytes = 0;
			if (length % 4 != 0) {
				numPaddingBytes = 4 - (length % 4);
			}
			return (ushort)numPaddingBytes;
		}

		/* ============ OVERRIDABLE METHODS ============ */

		public virtual void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
		}

		/// <summary>
		/// Writes the type, the unpadded value size, the value, then zero padding, so the length
		/// field never counts the padding.
		/// </summary>
		public void Serialize(BufferView buffer, ReadOnlyByteArray transactionID) {
			ushort valueSize = GetValueSize();

			// Write type = 2 bytes
			buffer.Add(NetworkUtil.GetBytes((ushort)attributeType));
			// Write value size = 2 bytes
			buffer.Add(NetworkUtil.GetBytes(valueSize));

			/*
			 * Write the attribute value bytes
			 */
			long valueStart = buffer.Length;
			// Overrides must write exactly GetValueSize() bytes. A mismatch is only logged, and
			// writing continues.
			SerializeValues(buffer, transactionID);
			long valueEnd = buffer.Length;

			// Ensure the expected number of value bytes are added to the buffer
			if ((valueEnd - valueStart) != valueSize) {
				Logger.Log("Inconsistent attribute value size: " + valueSize + " != " + (valueEnd - valueStart), Logger.Level.Fatal);
			}

			// Write padding (optional depending on value size)
			int numPaddingBytes = GetNumPaddingBytes(valueSize);
			if (numPaddingBytes > 0) {
				buffer.Add(new byte[numPaddingBytes]);
			}
		}

		public virtual ushort GetValueSize() {
			return 0;
		}

		/// <summary>
		/// Total size on the wire, e.g. value size 5 gives 4 + 5 + 3 = 12.
		/// </summary>
		public ushort GetSize() {
			ushort valueSize = GetValueSize();
			ushort numPaddingBytes = GetNumPaddingBytes(valueSize);
			ushort size = (ushort)(HEADER_SIZE + valueSize + numPaddingBytes);
			if (size % 4 != 0) {
				Logger.Log("Bad attribute size: " + size, Logger.Level.Fatal);
			}
			return size;
		}
	}
}
