/*
 * Checks the STUN message layer in two ways. Parse, Serialize and the credential classes run
 * against fixed RFC 5769 vectors. Real Controllers bound to UDP loopback sockets run transactions
 * against each other or against plain UdpClients that play the server. xUnit builds a new instance
 * for each test, so every Controller made through NewController lives in that instance's
 * disposables and is closed in Dispose. Parse reads with the controller's ReadMessage from offset
 * 0 over the whole array, and Serialize writes through a BufferView into an exactly sized array.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using DraraNor;
using DraraNor.Ice;
using DraraNor.Stun;
using Xunit;
using Attribute = DraraNor.Stun.Attribute;
using AttributeType = DraraNor.Stun.AttributeType;
using Controller = DraraNor.Stun.Controller;

namespace DraraNor.Tests
{
	// The STUN message layer against the RFC 5769 test vectors, and transactions over loopback.
	public class MessageTests : IDisposable
	{
		const string Password = "VOgYmcXo6WrTqBz/QlBxDz";

		// RFC 5769 2.1: request with SOFTWARE, PRIORITY, ICE-CONTROLLED, USERNAME, MESSAGE-INTEGRITY, FINGERPRINT
		static readonly byte[] Request = Hex(
			"000100582112a442b7e7a701bc34d686fa87dfae" +
			"802200105354554e207465737420636c69656e74" +
			"002400046e0001ff" + "80290008932ff9b151263b36" +
			"000600096576746a3a6836765920202000080014" +
			"9aeaa70cbfd8cb56781ef2b5b2d3f249c1b571a2" + "80280004e57a3bcf");

		// RFC 5769 2.2 and 2.3: responses with XOR-MAPPED-ADDRESS 192.0.2.1:32853 and [2001:db8:1234:5678:11:2233:4455:6677]:32853
		static readonly byte[] ResponseV4 = Hex(
			"0101003c2112a442b7e7a701bc34d686fa87dfae" + "8022000b7465737420766563746f7220" +
			"002000080001a147e112a643" +
			"000800142b91f599fd9e90c38c7489f92af9ba53f06be7d7" + "80280004c07d4c96");
		static readonly byte[] ResponseV6 = Hex(
			"010100482112a442b7e7a701bc34d686fa87dfae" + "8022000b7465737420766563746f7220" +
			"002000140002a1470113a9faa5d3f179bc25f4b5bed2b9d9" +
			"00080014a382954e4be67bf11784c97c8292c275bfe3ed41" + "80280004c8fb0b4c");

		// RFC 5769 2.4: request with long term credentials
		static readonly byte[] LongTermRequest = Hex(
			"000100602112a44278ad3433c6ad72c029da412e" +
			"00060012e3839ee38388e383aae38383e382afe382b90000" +
			"0015001c662f2f3439396b39353464364f4c33346f4c39465354767936347341" +
			"0014000b6578616d706c652e6f726700" +
			"00080014f67024656dd64a3e02b8e0712e85c9a28ca89666");

		/// <summary>
		/// Every Controller a test creates is added here, so each one is disposed when xUnit
		/// disposes the test instance.
		/// </summary>
		readonly List<IDisposable> disposables = new List<IDisposable>();

		public MessageTests()
		{
			// Silences the process-wide logger for these tests.
			Logger.logger = s => { };
		}

		public void Dispose()
		{
			foreach (IDisposable d in disposables) d.Dispose();
		}

		static byte[] Hex(string hex) => Convert.FromHexString(hex);

		Controller NewController(ControllerConfig config = null)
		{
			// Binds to loopback port 0, so the OS picks a free port and tests never collide on an
			// address.
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			// Tests that pass no config get suppressOutput on; a config that is passed replaces
			// this default entirely, so it must set suppressOutput itself.
			Controller c = new Controller(config ?? new ControllerConfig { suppressOutput = true }, socket);
			disposables.Add(c);
			return c;
		}

		static Message Parse(Controller c, byte[] bytes)
		{
			int i = 0;
			// ReadMessage advances i by reference; it starts at 0 and reads the whole array as one
			// message.
			return c.ReadMessage(bytes, ref i, bytes.Length);
		}

		static byte[] Serialize(Message m)
		{
			BufferView view = new BufferView();
			m.Serialize(view);
			// The array is sized from the view's length after serialization, so no trailing bytes
			// are compared.
			byte[] bytes = new byte[view.Length];
			view.CopyToArray(bytes);
			return bytes;
		}

		static IceCredentials Ice(string username, string password)
		{
			IceCredentials c = new IceCredentials(username, password);
			// The hash key is computed before the credentials are returned, ready for
			// ValidateMessage.
			c.CalculateHashKey();
			return c;
		}

		[Fact]
		public void IntegrityAndFingerprintRoundTrip()
		{
			Controller stun = NewController();
			IceCredentials right = Ice("evtj:h6vY", Password);
			IceCredentials wrong = Ice("evtj:h6vY", Password + "x");

			Message vector = Parse(stun, Request);
			Assert.Equal(MessageClass.Request, vector.MessageClass);
			Assert.Equal(MessageMethod.Bind, vector.MessageMethod);
			Assert.Equal("evtj:h6vY", vector.GetUsername().value);
			Assert.True(StunExtension.IsStunMessage(Request, 0, Request.Length));
			Assert.True(right.ValidateMessage(vector, Request));
			Assert.False(wrong.ValidateMessage(vector, Request));
			// FINGERPRINT is the last attribute and takes 8 bytes, a 4-byte attribute header and a
			// 4-byte CRC. Serializing the parsed vector reproduces them exactly.
			Assert.Equal(Request.TakeLast(8), Serialize(vector).TakeLast(8)); // FINGERPRINT keeps its bytes
			// Comparing a transaction ID with null returns false rather than throwing.
			Assert.False(vector.TransactionID.Equals(null));

			// rebuild it: same bytes up to the USERNAME padding, then our own integrity and fingerprint
			List<Attribute> attributes = vector.attributes.ToList();
			MessageHeader header = new MessageHeader(vector.MessageType, vector.TransactionID);
			// AddCredentials appends MESSAGE-INTEGRITY and FINGERPRINT computed from these
			// credentials to the copied attribute list.
			Message.AddCredentials(right, header, attributes);
			byte[] built = Serialize(new Message(header, attributes));
			// The rebuilt message must be exactly as long as the vector, so the added attributes
			// take the same space as the originals.
			Assert.Equal(Request.Length, built.Length);
			Assert.Equal(Request.Take(73), built.Take(73));

			Message parsed = Parse(stun, built);
			Assert.True(StunExtension.IsStunMessage(built, 0, built.Length));
			Assert.True(right.ValidateMessage(parsed, built));
			Assert.False(wrong.ValidateMessage(parsed, built));

			// Flipping one bit leaves the header and magic cookie unchanged. Both
			// MESSAGE-INTEGRITY and the FINGERPRINT CRC must now fail, and the two assertions
			// below check each of them.
			built[30] ^= 1; // inside SOFTWARE
			Assert.False(right.ValidateMessage(Parse(stun, built), built));
			Assert.False(StunExtension.IsStunMessage(built, 0, built.Length));
		}

		[Fact]
		public void LongTermCredentialsValidate()
		{
			Message vector = Parse(NewController(), LongTermRequest);
			LongTermCredentials c = new LongTermCredentials("\u30DE\u30C8\u30EA\u30C3\u30AF\u30B9", "The\u00ADM\u00AAtr\u2168");
			// Realm and nonce are taken from the parsed vector itself, so the key is built from
			// the values the message was signed with.
			c.realm = vector.GetRealm();
			c.nonce = vector.GetNonce();
			c.CalculateHashKey();
			Assert.Equal("example.org", c.realm.value);
			Assert.True(c.ValidateMessage(vector, LongTermRequest));

			c.realm = new AttributeString(AttributeType.Realm, "example.com");
			// The long-term key covers the realm, so it is recomputed after the realm changes. The
			// new key no longer matches the vector's MESSAGE-INTEGRITY.
			c.CalculateHashKey();
			Assert.False(c.ValidateMessage(vector, LongTermRequest));
		}

		[Fact]
		public void XorMappedAddressDecodesV4AndV6()
		{
			Controller stun = NewController();
			// The responses carry no USERNAME. The short-term key depends only on the password, so
			// an empty username is enough here.
			IceCredentials c = Ice("", Password);

			Message v4 = Parse(stun, ResponseV4);
			Assert.Equal(MessageClass.SuccessResponse, v4.MessageClass);
			Assert.Equal(new IPEndPoint(IPAddress.Parse("192.0.2.1"), 32853), v4.GetXORMappedAddress().IPEndPoint);
			Assert.True(c.ValidateMessage(v4, ResponseV4));

			Message v6 = Parse(stun, ResponseV6);
			IPEndPoint expected = new IPEndPoint(IPAddress.Parse("2001:db8:1234:5678:11:2233:4455:6677"), 32853);
			Assert.Equal(expected, v6.GetXORMappedAddress().IPEndPoint);
			Assert.True(c.ValidateMessage(v6, ResponseV6));

			// and our own encoding gives the RFC's bytes back
			MessageHeader h = new MessageHeader(v6.MessageType, v6.TransactionID);
			byte[] own = Serialize(new Message(h, new List<Attribute> { new AttributeXORMappedAddress(AttributeType.XORMappedAddress, 32853, expected.Address) }));
			// After our 20-byte header, the IPv6 XOR-MAPPED-ADDRESS takes 24 bytes: a 4-byte
			// attribute header and a 20-byte value. These must equal the same attribute in the
			// vector, which starts at offset 36.
			Assert.Equal(ResponseV6.Skip(36).Take(24), own.Skip(20));
		}

		[Fact]
		public void CandidatePairPriorityKeepsEveryTerm()
		{
			// 2^32*MIN(G,D) + 2*MAX(G,D) + (G>D?1:0) with the priorities a host and a reflexive candidate get
			Candidate host = Candidate.CreateHostCandidate(NewController());
			Candidate reflexive = Candidate.CreateServerReflexiveCandidate(host, new IPEndPoint(IPAddress.Parse("203.0.113.7"), 6000));
			Session controlling = new Session(null, true);
			CandidatePair first = new CandidatePair(host, reflexive, controlling);
			// The host candidate is the local one of a pair built by a controlling session. The
			// expected value puts the reflexive priority in the top 32 bits as the minimum and the
			// host priority as twice the maximum. It adds 1 because the local priority is the
			// larger.
			Assert.Equal(((ulong)reflexive.priority << 32) + 2UL * host.priority + 1, first.Priority);
			// With the candidates swapped, the local priority is the smaller. Only the final +1
			// term drops, so the priority is one less.
			Assert.Equal(first.Priority - 1, new CandidatePair(reflexive, host, controlling).Priority);
		}

		[Fact]
		public async Task BindRequestGetsMappedAddressOverLoopback()
		{
			Controller client = NewController();
			Controller server = NewController();
			// Credentials are registered for the server and client endpoint pair before the
			// request goes out on that path.
			client.AddRemoteCredentials(Ice("server:client", "pw"), server.localEndPoint, client.localEndPoint);

			TaskCompletionSource<Transaction<Message>> done = new TaskCompletionSource<Transaction<Message>>();
			client.SendBindRequest(t => done.TrySetResult(t), t => done.TrySetException(new Exception("bind failed")),
				new List<Attribute>(), server.localEndPoint, client.localEndPoint);

			// WaitAsync bounds the wait, so a lost answer fails the test after 5 s instead of
			// hanging.
			Transaction<Message> transaction = await done.Task.WaitAsync(TimeSpan.FromSeconds(5));
			Assert.True(transaction.IsComplete);
			// Over loopback there is no translation, so the mapped address the server reports is
			// the client's own bound endpoint.
			Assert.Equal(client.localEndPoint, transaction.Response.GetXORMappedAddress().IPEndPoint);
			Assert.Equal(server.localEndPoint, transaction.ResponseSource);
		}

		[Fact]
		public async Task AlternateServerAnswerSendsTheRequestThere()
		{
			using UdpClient redirecting = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			using UdpClient alternate = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			IPEndPoint redirectingEndPoint = (IPEndPoint)redirecting.Client.LocalEndPoint;
			// The redirecting socket is also set as the controller's STUN server, and it answers
			// with a redirect instead of a binding.
			Controller client = NewController(new ControllerConfig { stunServerEndPoint = redirectingEndPoint, suppressOutput = true });
			client.AddRemoteCredentials(Ice("server:client", "pw"), redirectingEndPoint, client.localEndPoint);
			client.SendBindRequest(t => { }, t => { }, new List<Attribute>(), redirectingEndPoint, client.localEndPoint);

			UdpReceiveResult request = await redirecting.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
			// The error response reuses the transaction ID of the captured request, so the client
			// matches it to its open transaction.
			MessageHeader header = new MessageHeader(new MessageType(MessageClass.ErrorResponse, MessageMethod.Bind), Parse(client, request.Buffer).TransactionID);
			// Error 300 with ALTERNATE-SERVER set to the alternate socket's loopback port; the
			// test passes only when a new Bind request reaches that socket.
			redirecting.Send(Serialize(new Message(header, new List<Attribute> {
				new AttributeErrorCode(AttributeType.ErrorCode, 300, "Try Alternate"),
				new AttributeMappedAddress(AttributeType.AlternateServer, (ushort)((IPEndPoint)alternate.Client.LocalEndPoint).Port, IPAddress.Loopback) })), request.RemoteEndPoint);

			UdpReceiveResult resent = await alternate.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
			Assert.Equal(MessageMethod.Bind, Parse(client, resent.Buffer).MessageMethod);
		}

		[Fact]
		public void GuidIsParsedFromItsText()
		{
			Guid guid = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");
			// Round trip: the text a Guid prints must parse back to an equal Guid.
			Assert.Equal(guid, NetworkUtil.ParseGuid(guid.ToString()));
		}

		[Fact]
		public async Task TransactionRetransmitsThenFails()
		{
			// A 50 ms timeout with 2 retransmissions and a final multiplier of 4 makes the failure
			// quick to reach.
			Controller client = NewController(new ControllerConfig {
				defaultRetransmissionTimeout = 50, maxRetransmissionCount = 2, finalRetransmissionTimeoutMultiplier = 4, suppressOutput = true });
			using UdpClient silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			IPEndPoint silentEndPoint = (IPEndPoint)silent.Client.LocalEndPoint;

			// The header gets no explicit transaction ID, and the attribute list is null.
			Message request = new Message(new MessageHeader(new MessageType(MessageClass.Request, MessageMethod.Bind)), null);
			TaskCompletionSource<Transaction<Message>> failed = new TaskCompletionSource<Transaction<Message>>();
			Stopwatch clock = Stopwatch.StartNew();
			// The success callback fails the test and the failure callback completes it, so only a
			// timeout out of retransmissions ends the wait normally.
			client.Send(request, silentEndPoint, client.localEndPoint, null, t => failed.TrySetException(new Exception("answered?")), t => failed.TrySetResult(t));

			// the first send and 2 retransmissions, all of the same request, then silence
			for (int n = 0; n < 3; n++)
			{
				UdpReceiveResult received = await silent.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(2));
				// Each datagram must equal the serialized request, so retransmissions reuse the
				// same bytes and transaction ID.
				Assert.Equal(Serialize(request), received.Buffer);
			}
			Transaction<Message> transaction = await failed.Task.WaitAsync(TimeSpan.FromSeconds(3));
			// The expected waits total 350 ms (50 + 100 + 200); 20 ms is taken off for timer
			// slack.
			Assert.True(clock.ElapsedMilliseconds >= 50 + 100 + 200 - 20);
			Assert.Null(transaction.Response);
			Assert.True(transaction.IsComplete);
			// A failed transaction is removed from the controller's open transactions.
			Assert.Null(client.openTransactions.GetTransaction(request.TransactionID));
			Task<UdpReceiveResult> late = silent.ReceiveAsync();
			// No further datagram may arrive within 300 ms of the failure. If late won the race, a
			// fourth send would have happened.
			Assert.NotSame(late, await Task.WhenAny(late, Task.Delay(300)));
		}
	}
}
