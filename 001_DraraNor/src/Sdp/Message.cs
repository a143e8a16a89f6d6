/*
 * Frames an offer or answer for the peer. IsSdpMessage checks the length, the magic bytes and the
 * type byte, and the parsing constructor expects that check to have passed. ToBytes writes the
 * header in the same order the constructor reads it, then hands the rest to SdpMessage.Serialize,
 * whose layout the SdpMessage parsing constructor mirrors. The transaction id is copied in wire
 * byte order in both directions.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using DraraNor.Ice;

namespace DraraNor.Sdp
{
	/// <summary>
	/// An offer (INVITE) or answer carried to the peer through the relay.
	/// Wire form: magic "\xD4SDP" (not STUN, not ChannelData), type byte, 12 byte transaction id, SdpMessage.
	/// </summary>
	public class Message : IMessage
	{
		static readonly byte[] MAGIC = { 0xD4, 0x53, 0x44, 0x50 };
		/// <summary>
		/// 17 bytes: 4 of magic, 1 type byte, 12 of transaction id. Anything shorter can't be a
		/// message.
		/// </summary>
		const int HEADER_SIZE = 4 + 1 + 12;

		public readonly MessageType messageType;
		public readonly SdpMessage payload;
		readonly ReadOnlyByteArray transactionID;

		public override ReadOnlyByteArray TransactionID { get { return transactionID; } }

		public Message(MessageType messageType, ReadOnlyByteArray transactionID, SdpMessage payload)
		{
			this.messageType = messageType;
			this.transactionID = transactionID;
			this.payload = payload;
		}

		public static bool IsSdpMessage(byte[] buffer, int index, int count)
		{
			if (count < HEADER_SIZE)
				return false;
			for (int i = 0; i < MAGIC.Length; i++)
				if (buffer[index + i] != MAGIC[i])
					return false;
			// The type byte at offset 4 must not be greater than the value of MessageType.ANSWER.
			return buffer[index + 4] <= (byte)MessageType.ANSWER;
		}

		public Message(byte[] buffer, int index, int count)
		{
			// Skips the magic, which IsSdpMessage has already matched.
			int i = index + MAGIC.Length;
			messageType = (MessageType)buffer[i++];
			byte[] id = new byte[12];
			Array.Copy(buffer, i, id, 0, 12);
			i += 12;
			transactionID = new ReadOnlyByteArray(id);
			// The payload reads on from just after the header. index + count is the end it must
			// not pass.
			payload = new SdpMessage(buffer, ref i, index + count);
		}

		public byte[] ToBytes()
		{
			BufferView buffer = new BufferView();
			buffer.Add(MAGIC);
			buffer.Add(new byte[] { (byte)messageType });
			byte[] id = new byte[12];
			transactionID.CopyTo(id, 0);
			buffer.Add(id);
			payload.Serialize(buffer);
			byte[] bytes = new byte[buffer.Length];
			buffer.CopyToArray(bytes);
			return bytes;
		}
	}

	/// <summary>
	/// Session description: default media address, ICE ufrag and password, and the candidates.
	/// Wire form: family byte (4 or 6), address, port, ufrag (16), password (16), candidate count, candidates.
	/// </summary>
	public class SdpMessage
	{
		public readonly IPEndPoint defaultMediaAddress;
		public readonly IEnumerable<Candidate> candidates;
		public readonly Guid usernameFragment;
		public readonly Guid password;

		public SdpMessage(IPEndPoint defaultMediaAddress, List<Candidate> candidates, Guid usernameFragment, Guid password)
		{
			this.defaultMediaAddress = defaultMediaAddress;
			// The candidates are copied, so later changes to the caller's list don't reach this
			// message.
			this.candidates = new List<Candidate>(candidates);
			this.usernameFragment = usernameFragment;
			this.password = password;
		}

		public SdpMessage(byte[] bytes, ref int i, int end)
		{
			// Only 6 selects IPv6. Any other family byte is read as IPv4.
			AddressFamily family = bytes[i++] == 6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			IPAddress address = NetworkUtil.ToIPAddress(bytes, ref i, family);
			defaultMediaAddress = new IPEndPoint(address, NetworkUtil.ToUShort(bytes, ref i));
			usernameFragment = NetworkUtil.ToGuid(bytes, ref i);
			password = NetworkUtil.ToGuid(bytes, ref i);

			// The candidate count is a single byte, so a description holds at most 255 candidates.
			int count = bytes[i++];
			List<Candidate> list = new List<Candidate>();
			for (int n = 0; n < count; n++)
			{
				// Each candidate is checked at the current offset before it is parsed, and a bad
				// one throws instead of being skipped.
				if (!Candidate.IsValidCandidateBytes(bytes, i))
					throw new FormatException("Bad candidate in session description");
				list.Add(new Candidate(bytes, ref i));
			}
			// The overrun is checked only once all the fields have been read.
			if (i > end)
				throw new FormatException("Session description longer than its message");
			candidates = list;
		}

		public void Serialize(BufferView buffer)
		{
			bool v6 = defaultMediaAddress.AddressFamily == AddressFamily.InterNetworkV6;
			buffer.Add(new byte[] { (byte)(v6 ? 6 : 4) });
			buffer.Add(NetworkUtil.GetBytes(defaultMediaAddress.Address));
			buffer.Add(NetworkUtil.GetBytes((ushort)defaultMediaAddress.Port));
			buffer.Add(NetworkUtil.GetBytes(usernameFragment));
			buffer.Add(NetworkUtil.GetBytes(password));

			// The candidates are copied into a list, so they are counted once and that count
			// matches what the loop writes.
			List<Candidate> list = new List<Candidate>(candidates);
			buffer.Add(new byte[] { (byte)list.Count });
			foreach (Candidate candidate in list)
				candidate.Serialize(buffer);
		}
	}
}
