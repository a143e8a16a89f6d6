// Stand-in for DraraNor's relay server (the maker's own STUN/TURN server, which cannot be had here).
// A small UDP STUN/TURN server on 127.0.0.1, written from what the DraraNor library sends and expects:
// Binding; Allocate/Refresh with long-term credentials (401 with REALM/NONCE, MESSAGE-INTEGRITY checked);
// CreatePermission, including the relay-to-relay form (XOR-RELAYED-ADDRESS names the allocation to open,
// the request may come from any address); ChannelBind; Send/Data indications; ChannelData.
// Data is relayed for real through one UDP socket per allocation. Messages are parsed and written with
// the library's own DraraNor.Stun.Message and Attribute classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DraraNor;
using DraraNor.Stun;
using DraraNor.Turn;
using Attribute = DraraNor.Stun.Attribute;
using TurnAttributeType = DraraNor.Turn.AttributeType;

namespace RelayServer
{
	public sealed class TurnServer : IDisposable
	{
		const int MAX_LIFETIME = 3600; // seconds
		const int PERMISSION_LIFETIME = 300; // seconds
		const int CHANNEL_LIFETIME = 600; // seconds

		class Allocation
		{
			public IPEndPoint client;
			public Socket relay;
			public IPEndPoint relayEndPoint;
			public DateTime expires;
			public Dictionary<IPAddress, DateTime> permissions = new Dictionary<IPAddress, DateTime>();
			public Dictionary<ushort, IPEndPoint> peerByChannel = new Dictionary<ushort, IPEndPoint>();
			public Dictionary<ushort, DateTime> channelExpires = new Dictionary<ushort, DateTime>();
		}

		public readonly IPEndPoint EndPoint;
		readonly Socket socket;
		readonly string username;
		readonly byte[] key;
		readonly string realm = "draranor.local";
		readonly string nonce = Guid.NewGuid().ToString("N");
		readonly Action<string> log;
		readonly object gate = new object();
		readonly Dictionary<IPEndPoint, Allocation> allocationByClient = new Dictionary<IPEndPoint, Allocation>();
		readonly Dictionary<IPEndPoint, Allocation> allocationByRelay = new Dictionary<IPEndPoint, Allocation>();
		readonly Timer expiryTimer;
		bool disposed;

		public TurnServer(int port, string username, string password, Action<string> log = null)
		{
			this.username = username;
			this.log = log;
			key = MD5.HashData(Encoding.UTF8.GetBytes(username + ":" + realm + ":" + password));
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// Binds the loopback address only, so only processes on this machine can reach it,
			// unlike the relay server it imitates, which clients and peers reach over the network.
			socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
			EndPoint = (IPEndPoint)socket.LocalEndPoint;
			new Thread(() => ReceiveLoop(socket, null)) { IsBackground = true }.Start();
			expiryTimer = new Timer(_ => RemoveExpired(), null, 1000, 1000);
		}

		public int AllocationCount { get { lock (gate) return allocationByClient.Count; } }

		public int PermissionCount { get { lock (gate) return allocationByClient.Values.Sum(a => a.permissions.Count); } }

		public int ChannelDataCount { get; private set; }

		public bool HasAllocation(IPEndPoint relayed) { lock (gate) return allocationByRelay.ContainsKey(relayed); }

		void ReceiveLoop(Socket s, Allocation allocation)
		{
			byte[] buffer = new byte[65536];
			while (true)
			{
				EndPoint from = new IPEndPoint(IPAddress.Any, 0);
				int count;
				try
				{
					count = s.ReceiveFrom(buffer, ref from);
				}
				catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
				{
					continue;
				}
				catch (Exception)
				{
					return; // socket closed
				}
				try
				{
					lock (gate)
					{
						if (disposed) return;
						if (allocation == null) OnServerPacket(buffer, count, (IPEndPoint)from);
						else OnRelayPacket(allocation, buffer, count, (IPEndPoint)from);
					}
				}
				catch (Exception e)
				{
					Log("Dropped a packet from " + from + ": " + e.Message);
				}
			}
		}

		void Log(string message)
		{
			log?.Invoke("RelayServer: " + message);
		}

		/*
		 * Packets from clients to the server port
		 */

		void OnServerPacket(byte[] buffer, int count, IPEndPoint source)
		{
			if (count >= 4 && buffer[0] >= 0x40 && buffer[0] <= 0x7F)
			{
				OnChannelData(buffer, count, source);
				return;
			}
			if (count < MessageHeader.SIZE || (buffer[0] & 0xC0) != 0) return;

			int integrityOffset;
			Message message = Parse(buffer, count, out integrityOffset);
			ushort method = (ushort)message.MessageMethod;

			if (message.MessageClass == MessageClass.Indication)
			{
				if (method == (ushort)MessageMethod.Send) OnSendIndication(message, source);
				return; // Binding indications are keep-alives
			}
			if (message.MessageClass != MessageClass.Request) return;

			if (method == (ushort)MessageMethod.Bind)
			{
				Reply(message, source, new List<Attribute> { new AttributeXORMappedAddress(DraraNor.Stun.AttributeType.XORMappedAddress, (ushort)source.Port, source.Address) });
				return;
			}
			if (!Authenticate(message, buffer, integrityOffset, source)) return;

			if (method == (ushort)MessageMethod.Allocate) OnAllocate(message, source);
			else if (method == (ushort)MessageMethod.Refresh) OnRefresh(message, source);
			else if (method == (ushort)MessageMethod.CreatePermission) OnCreatePermission(message, source);
			else if (method == (ushort)MessageMethod.ChannelBind) OnChannelBind(message, source);
			else ReplyError(message, source, 400, "Bad Request");
		}

		Message Parse(byte[] buffer, int count, out int integrityOffset)
		{
			int index = 2;
			MessageType type = new MessageType(MessageClass.Parse(buffer, 0), new MessageMethod(MessageMethod.ParseMethodValue(buffer, 0)));
			MessageHeader header = new MessageHeader(type, buffer, ref index, count);

			List<Attribute> attributes = new List<Attribute>();
			integrityOffset = -1;
			while (index + Attribute.HEADER_SIZE <= MessageHeader.SIZE + header.messageLength)
			{
				if (buffer[index] == 0 && buffer[index + 1] == 0x08) integrityOffset = index;
				Attribute a = TurnAttributeType.CreateAttribute(buffer, index, header.transactionID)
					?? DraraNor.Stun.AttributeType.CreateAttribute(buffer, index, header.transactionID);
				index += a.GetSize();
				attributes.Add(a);
			}
			return new Message(header, attributes);
		}

		// Long-term credentials (RFC 5389 10.2): 401 with REALM and NONCE until USERNAME and MESSAGE-INTEGRITY match.
		bool Authenticate(Message request, byte[] buffer, int integrityOffset, IPEndPoint source)
		{
			AttributeString user = request.GetUsername();
			AttributeString requestNonce = request.GetNonce();
			if (integrityOffset < 0 || user == null || user.value != username || !IntegrityMatches(buffer, integrityOffset))
			{
				Reply(request, source, new List<Attribute> {
					new AttributeErrorCode(DraraNor.Stun.AttributeType.ErrorCode, 401, "Unauthorized"),
					new AttributeString(DraraNor.Stun.AttributeType.Realm, realm),
					new AttributeString(DraraNor.Stun.AttributeType.Nonce, nonce) }, true);
				return false;
			}
			if (requestNonce == null || requestNonce.value != nonce)
			{
				Reply(request, source, new List<Attribute> {
					new AttributeErrorCode(DraraNor.Stun.AttributeType.ErrorCode, 438, "Stale Nonce"),
					new AttributeString(DraraNor.Stun.AttributeType.Realm, realm),
					new AttributeString(DraraNor.Stun.AttributeType.Nonce, nonce) }, true);
				return false;
			}
			return true;
		}

		bool IntegrityMatches(byte[] buffer, int integrityOffset)
		{
			byte[] covered = new byte[integrityOffset];
			Array.Copy(buffer, covered, integrityOffset);
			int length = integrityOffset - MessageHeader.SIZE + 24; // the length field counts up to the end of MESSAGE-INTEGRITY
			covered[2] = (byte)(length >> 8);
			covered[3] = (byte)length;
			byte[] hmac = HMACSHA1.HashData(key, covered);
			return hmac.AsSpan().SequenceEqual(buffer.AsSpan(integrityOffset + Attribute.HEADER_SIZE, 20));
		}

		void OnAllocate(Message request, IPEndPoint source)
		{
			if (allocationByClient.ContainsKey(source))
			{
				ReplyError(request, source, 437, "Allocation Mismatch");
				return;
			}
			Allocation allocation = new Allocation { client = source };
			allocation.relay = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// The relayed address is on loopback too, so a peer can send to or receive from an
			// allocation only when it runs on this machine.
			allocation.relay.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			allocation.relayEndPoint = (IPEndPoint)allocation.relay.LocalEndPoint;
			int lifetime = Lifetime(request);
			allocation.expires = DateTime.UtcNow.AddSeconds(lifetime);
			allocationByClient[source] = allocation;
			allocationByRelay[allocation.relayEndPoint] = allocation;
			new Thread(() => ReceiveLoop(allocation.relay, allocation)) { IsBackground = true }.Start();
			Log("Allocated " + allocation.relayEndPoint + " for " + source);

			Reply(request, source, new List<Attribute> {
				new AttributeXORMappedAddress(TurnAttributeType.XORRelayedAddress, (ushort)allocation.relayEndPoint.Port, allocation.relayEndPoint.Address),
				new AttributeXORMappedAddress(DraraNor.Stun.AttributeType.XORMappedAddress, (ushort)source.Port, source.Address),
				new AttributeInt(TurnAttributeType.Lifetime, lifetime) });
		}

		int Lifetime(Message request)
		{
			AttributeInt requested = request.GetAttribute<AttributeInt>(TurnAttributeType.Lifetime);
			if (requested == null) return 600;
			return Math.Min(Math.Max(requested.value, 0), MAX_LIFETIME);
		}

		void OnRefresh(Message request, IPEndPoint source)
		{
			Allocation allocation;
			if (!allocationByClient.TryGetValue(source, out allocation))
			{
				ReplyError(request, source, 437, "Allocation Mismatch");
				return;
			}
			int lifetime = Lifetime(request);
			if (lifetime == 0)
			{
				Free(allocation);
			}
			else
			{
				allocation.expires = DateTime.UtcNow.AddSeconds(lifetime);
			}
			Reply(request, source, new List<Attribute> { new AttributeInt(TurnAttributeType.Lifetime, lifetime) });
		}

		// The relay-to-relay form carries XOR-RELAYED-ADDRESS: it opens that allocation (not the sender's) to the peer.
		void OnCreatePermission(Message request, IPEndPoint source)
		{
			Allocation allocation;
			AttributeXORMappedAddress relayed = request.GetAttribute<AttributeXORMappedAddress>(TurnAttributeType.XORRelayedAddress);
			bool found = relayed != null
				? allocationByRelay.TryGetValue(relayed.IPEndPoint, out allocation)
				: allocationByClient.TryGetValue(source, out allocation);
			List<AttributeXORMappedAddress> peers = request.attributes.Where(a => a.attributeType == TurnAttributeType.XORPeerAddress).Cast<AttributeXORMappedAddress>().ToList();
			if (!found)
			{
				ReplyError(request, source, 437, "Allocation Mismatch");
				return;
			}
			if (peers.Count == 0)
			{
				ReplyError(request, source, 400, "Bad Request");
				return;
			}
			foreach (AttributeXORMappedAddress peer in peers)
			{
				allocation.permissions[peer.IPAddress] = DateTime.UtcNow.AddSeconds(PERMISSION_LIFETIME);
				Log("Permission on " + allocation.relayEndPoint + " for " + peer.IPAddress + (relayed != null ? " (relay-to-relay, from " + source + ")" : ""));
			}
			Reply(request, source, new List<Attribute>());
		}

		void OnChannelBind(Message request, IPEndPoint source)
		{
			Allocation allocation;
			if (!allocationByClient.TryGetValue(source, out allocation))
			{
				ReplyError(request, source, 437, "Allocation Mismatch");
				return;
			}
			AttributeXORMappedAddress peer = request.GetAttribute<AttributeXORMappedAddress>(TurnAttributeType.XORPeerAddress);
			AttributeChannelNumber channelAttribute = request.GetAttribute<AttributeChannelNumber>(TurnAttributeType.ChannelNumber);
			ushort channel = channelAttribute != null ? channelAttribute.channel : (ushort)0;
			IPEndPoint bound;
			if (peer == null || channel < 0x4000 || channel > 0x7FFE
				|| (allocation.peerByChannel.TryGetValue(channel, out bound) && !bound.Equals(peer.IPEndPoint))
				|| allocation.peerByChannel.Any(kv => kv.Key != channel && kv.Value.Equals(peer.IPEndPoint)))
			{
				ReplyError(request, source, 400, "Bad Request");
				return;
			}
			allocation.peerByChannel[channel] = peer.IPEndPoint;
			allocation.channelExpires[channel] = DateTime.UtcNow.AddSeconds(CHANNEL_LIFETIME);
			allocation.permissions[peer.IPAddress] = DateTime.UtcNow.AddSeconds(PERMISSION_LIFETIME);
			Reply(request, source, new List<Attribute>());
		}

		void OnSendIndication(Message indication, IPEndPoint source)
		{
			Allocation allocation;
			if (!allocationByClient.TryGetValue(source, out allocation)) return;
			AttributeXORMappedAddress peer = indication.GetAttribute<AttributeXORMappedAddress>(TurnAttributeType.XORPeerAddress);
			AttributeData data = indication.GetAttribute<AttributeData>(TurnAttributeType.Data);
			if (peer == null || data == null || !IsPermitted(allocation, peer.IPAddress)) return;
			byte[] bytes = data.AsArray();
			allocation.relay.SendTo(bytes, peer.IPEndPoint);
		}

		void OnChannelData(byte[] buffer, int count, IPEndPoint source)
		{
			Allocation allocation;
			if (!allocationByClient.TryGetValue(source, out allocation)) return;
			ushort channel = (ushort)((buffer[0] << 8) | buffer[1]);
			int length = (buffer[2] << 8) | buffer[3];
			IPEndPoint peer;
			if (length > count - 4 || !allocation.peerByChannel.TryGetValue(channel, out peer) || !IsPermitted(allocation, peer.Address)) return;
			ChannelDataCount++;
			allocation.relay.SendTo(buffer, 4, length, SocketFlags.None, peer);
		}

		/*
		 * Packets from peers to a relayed address
		 */

		void OnRelayPacket(Allocation allocation, byte[] buffer, int count, IPEndPoint peer)
		{
			if (!IsPermitted(allocation, peer.Address)) return;

			KeyValuePair<ushort, IPEndPoint> channel = allocation.peerByChannel.FirstOrDefault(kv => kv.Value.Equals(peer));
			if (channel.Value != null)
			{
				int padding = Attribute.GetNumPaddingBytes(count);
				byte[] channelData = new byte[4 + count + padding];
				channelData[0] = (byte)(channel.Key >> 8);
				channelData[1] = (byte)channel.Key;
				channelData[2] = (byte)(count >> 8);
				channelData[3] = (byte)count;
				Array.Copy(buffer, 0, channelData, 4, count);
				socket.SendTo(channelData, allocation.client);
				return;
			}

			byte[] data = new byte[count];
			Array.Copy(buffer, data, count);
			MessageHeader header = new MessageHeader(new MessageType(MessageClass.Indication, MessageMethod.Data));
			Send(new Message(header, new List<Attribute> {
				new AttributeXORMappedAddress(TurnAttributeType.XORPeerAddress, (ushort)peer.Port, peer.Address),
				new AttributeData(TurnAttributeType.Data, new ArraySegment<byte>(data)) }), allocation.client);
		}

		bool IsPermitted(Allocation allocation, IPAddress peer)
		{
			DateTime expires;
			return allocation.permissions.TryGetValue(peer, out expires) && expires > DateTime.UtcNow;
		}

		/*
		 * Replies and bookkeeping
		 */

		void Reply(Message request, IPEndPoint target, List<Attribute> attributes, bool isError = false)
		{
			MessageType type = new MessageType(isError ? MessageClass.ErrorResponse : MessageClass.SuccessResponse, request.MessageMethod);
			Send(new Message(new MessageHeader(type, request.TransactionID), attributes), target);
		}

		void ReplyError(Message request, IPEndPoint target, ushort code, string reason)
		{
			Reply(request, target, new List<Attribute> { new AttributeErrorCode(DraraNor.Stun.AttributeType.ErrorCode, code, reason) }, true);
		}

		void Send(Message message, IPEndPoint target)
		{
			BufferView view = new BufferView();
			message.Serialize(view);
			byte[] bytes = new byte[view.Length];
			view.CopyToArray(bytes);
			socket.SendTo(bytes, target);
		}

		void Free(Allocation allocation)
		{
			allocationByClient.Remove(allocation.client);
			allocationByRelay.Remove(allocation.relayEndPoint);
			allocation.relay.Close();
			Log("Freed " + allocation.relayEndPoint + " of " + allocation.client);
		}

		void RemoveExpired()
		{
			lock (gate)
			{
				DateTime now = DateTime.UtcNow;
				foreach (Allocation allocation in allocationByClient.Values.ToList())
				{
					if (allocation.expires <= now)
					{
						Free(allocation);
						continue;
					}
					foreach (IPAddress peer in allocation.permissions.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
						allocation.permissions.Remove(peer);
					foreach (ushort channel in allocation.channelExpires.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
					{
						allocation.channelExpires.Remove(channel);
						allocation.peerByChannel.Remove(channel);
					}
				}
			}
		}

		public void Dispose()
		{
			lock (gate)
			{
				if (disposed) return;
				disposed = true;
				expiryTimer.Dispose();
				foreach (Allocation allocation in allocationByClient.Values.ToList()) Free(allocation);
				socket.Close();
			}
		}
	}
}
