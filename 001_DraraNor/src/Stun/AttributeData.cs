using DraraNor;
using System;

namespace DraraNor.Stun
{
    /* OBJECT: AttributeData
	 * A STUN protocol attribute representing a byte array
	 */
    public class AttributeData : Attribute
	{
		public readonly ImmutableArraySegment<byte> payload;

		// This variable is set when the attribute is created locally to avoid a copy operation
		// We will use this if it is available
		private readonly ArraySegment<byte> unsafePayload;

		/// <summary>
		/// unsafePayload keeps a reference to the caller's array, so later changes to that array
		/// show through it.
		/// </summary>
		public AttributeData(AttributeType attributeType, ArraySegment<byte> payload) : base(attributeType) {
			this.payload = new ImmutableArraySegment<byte>(payload.Array, payload.Offset, payload.Count);
			this.unsafePayload = payload;
		}

		/* Parse the arguments from a serialized message */
		public AttributeData(AttributeType type, byte[] buffer, ref int offset) : base(type) {
			ushort length = DeserializeLength(buffer, ref offset);
			payload = new ImmutableArraySegment<byte>(buffer, offset, length);
			unsafePayload = new ArraySegment<byte>(buffer, offset, length);
			offset += length;
			offset += GetNumPaddingBytes(length);
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			buffer.Add(unsafePayload);
		}

		// Sends this attribute as a message
		public void SendTo(System.Net.Sockets.Socket socket, System.Net.EndPoint endPoint) {
			// Sends only the payload bytes, with no attribute header. Socket errors are logged and
			// swallowed, so the caller gets no failure signal.
			try {
				// Actually convert the struct to binary
				socket.SendTo(unsafePayload.Array, unsafePayload.Offset, unsafePayload.Count, System.Net.Sockets.SocketFlags.None, endPoint);
			}
			catch (Exception e) {
				Logger.Log("Fatal socket error: " + e.Message + "\n" + e.StackTrace, Logger.Level.Fatal);
				return;
			}
		}

		// Gets the payloads byte array
		public byte[] AsArray() {
			// Returns a fresh copy, which the caller may modify without touching the source
			// buffer.
			byte[] arr = new byte[unsafePayload.Count];
			Array.Copy(unsafePayload.Array, unsafePayload.Offset, arr, 0, unsafePayload.Count);
			return arr;
		}

		public override ushort GetValueSize() {
			return (ushort)payload.Count;
		}
	}
}
