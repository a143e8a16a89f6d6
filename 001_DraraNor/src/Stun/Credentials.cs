using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DraraNor.Stun {

	/* Credentials used to sign (MESSAGE-INTEGRITY) and check messages.
	 * https://tools.ietf.org/html/rfc5389#section-10
	 */
	public abstract class Credentials {

		public AttributeString username;
		public byte[] hashKey;

		protected Credentials(string username) {
			this.username = new AttributeString(AttributeType.Username, username);
		}

		public abstract void CalculateHashKey();

		// Recomputes the MESSAGE-INTEGRITY of a received message over its raw bytes.
		public bool ValidateMessage(Message message, byte[] buffer) {
			int start = message.header.startIndex;
			// A startIndex of -1 means the message was not parsed from a buffer. Without a key
			// there is nothing to check against.
			if(start < 0 || hashKey == null) return false;
			int p = start + MessageHeader.SIZE;
			int end = p + message.header.messageLength;
			// Attributes are walked only inside the header's length, so bytes past the message are
			// never read.
			while(p + Attribute.HEADER_SIZE <= end) {
				int i = p;
				ushort type = NetworkUtil.ToUShort(buffer, ref i);
				ushort length = NetworkUtil.ToUShort(buffer, ref i);
				if(type == AttributeType.MessageIntegrity) {
					// An HMAC-SHA1 value is 20 bytes. Any other length, or a value cut off by the
					// end, fails.
					if(length != 20 || i + 20 > end) return false;
					// The hash covers the message up to the start of the MESSAGE-INTEGRITY
					// attribute, at p.
					byte[] expected = Message.ComputeIntegrity(hashKey, buffer, start, p);
					return expected.SequenceEqual(new ArraySegment<byte>(buffer, i, 20));
				}
				// Skips the value and its padding to reach the next attribute header.
				p = i + length + Attribute.GetNumPaddingBytes(length);
			}
			// A message without MESSAGE-INTEGRITY never validates.
			return false;
		}

		// SASLprep (RFC 4013): drop the "mapped to nothing" characters, map other spaces to SPACE, then NFKC.
		protected static string SaslPrep(string s) {
			StringBuilder sb = new StringBuilder();
			foreach(char ch in s) {
				if(ch == '\u00AD' || ch == '\u034F' || ch == '\u1806' || (ch >= '\u180B' && ch <= '\u180D') || (ch >= '\u200B' && ch <= '\u200D')
					|| ch == '\u2060' || (ch >= '\uFE00' && ch <= '\uFE0F') || ch == '\uFEFF') continue;
				// Plain spaces are kept. Every other separator character, including line and
				// paragraph separators, becomes a space.
				sb.Append(ch != ' ' && char.IsSeparator(ch) ? ' ' : ch);
			}
			return sb.ToString().Normalize(NormalizationForm.FormKC);
		}
	}

	/* Long term credentials of a TURN server: key = MD5(username ":" realm ":" SASLprep(password)).
	 * https://tools.ietf.org/html/rfc5389#section-15.4
	 */
	public class LongTermCredentials : Credentials {

		public string password;
		public AttributeString realm;
		public AttributeString nonce;

		public LongTermCredentials(string username, string password) : base(username) {
			this.password = password;
		}

		public override void CalculateHashKey() {
			// Until a realm is known, the key is built with an empty realm.
			string r = realm != null ? realm.value : "";
			hashKey = MD5.HashData(Encoding.UTF8.GetBytes(username.value + ":" + r + ":" + SaslPrep(password)));
		}
	}
}
