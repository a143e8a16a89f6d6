using DraraNor;
using System;

namespace DraraNor.Stun
{
    /* OBJECT: StunAttributeChangeRequest
	 * A STUN protocol attribute requesting either a change IP, change port, change both, or neither
	 * 
	 * Ref: https://tools.ietf.org/html/rfc3489#section-11.2.4
	 */
	public class AttributeChangeRequest : Attribute
    {

		public readonly bool changeIP, changePort; // The requested IP change and port change

		public AttributeChangeRequest(bool changeIP, bool changePort) : base(AttributeType.ChangeRequest) {
			this.changeIP = changeIP;
			this.changePort = changePort;
		}

		public override void SerializeValues(BufferView buffer, ReadOnlyByteArray transactionID) {
			// Get values
			byte controlByte = 0;
			// Example: changeIP and changePort together give 0x06. The other bits stay zero.
			if (changeIP)
				controlByte = (byte)(controlByte | 0x4);
			if (changePort)
				controlByte = (byte)(controlByte | 0x2);

			// Serialize in bytes
			byte[] v = new byte[] {
				0x0,
				0x0,
				0x0,
				controlByte
			};
			// Always 4 bytes, matching GetValueSize.
			buffer.Add(v);
		}

		public override ushort GetValueSize() {
			return 4;
		}
	}
}
