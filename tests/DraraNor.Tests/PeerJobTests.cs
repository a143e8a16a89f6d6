/*
 * Runs each public job of DraraNor.Peer against an in-process TurnServer on a loopback port:
 * hosting, connecting one or two clients, moving datagrams, refreshing and releasing allocations,
 * and reporting fatal errors. Peers made by NewPeer and sockets made by Bind are kept in lists, so
 * Pump drives every peer at once and Dispose tears everything down. Peers do their work only while
 * Pump calls their Update on the test thread, so each step polls a condition until a deadline.
 * Every config routes onFatalError into one shared field, which failure messages and assertions
 * read.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using DraraNor.Ice;
using RelayServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Logger.logger is process-wide, and one test reads it

namespace DraraNor.Tests
{
	// Each job of DraraNor.Peer, driven as a caller does (Logger set, Peer.Update() pumped on the
	// test thread) against the relay server stand-in started on a free 127.0.0.1 port.
	public class PeerJobTests : IDisposable
	{
		const string USERNAME = "game-id";
		const string PASSWORD = "secret";

		/// <summary>
		/// Port 0 lets the OS choose a free port; relay.EndPoint reports the one it got.
		/// </summary>
		readonly TurnServer relay = new TurnServer(0, USERNAME, PASSWORD);
		readonly List<Peer> peers = new List<Peer>();
		readonly List<Socket> sockets = new List<Socket>();
		/// <summary>
		/// Written by the onFatalError callback of every config this class builds. Only the latest
		/// error is kept, and it is null until one happens.
		/// </summary>
		string fatalError;

		public PeerJobTests()
		{
			Logger.logger = (message) => { };
		}

		public void Dispose()
		{
			foreach (Peer peer in peers) peer.Dispose();
			foreach (Socket socket in sockets) socket.Close();
			relay.Dispose();
		}

		IceConfig Config(string password = PASSWORD, int port = 0)
		{
			// A port of 0 means the relay's own port. A nonzero port lets a test aim the peer at
			// some other socket. IPv6 is off, so only IPv4 candidates and bridges are used.
			return new IceConfig
			{
				iceServerAddress = "127.0.0.1",
				icePort = (ushort)(port == 0 ? relay.EndPoint.Port : port),
				username = USERNAME,
				password = password,
				enableIPv6 = false,
				onFatalError = (error) => fatalError = error,
			};
		}

		Peer NewPeer(IceConfig config)
		{
			Peer peer = new Peer(config);
			peers.Add(peer);
			return peer;
		}

		Socket Bind()
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			sockets.Add(socket);
			return socket;
		}

		/// <summary>
		/// Updates every peer, then sleeps 10 ms, until done() is true or the deadline passes. It
		/// returns done() rather than the timeout, so a condition met on the last round still
		/// counts.
		/// </summary>
		bool Pump(Func<bool> done, int timeoutMs = 10000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (!done() && DateTime.UtcNow < end)
			{
				foreach (Peer peer in peers) peer.Update();
				Thread.Sleep(10);
			}
			return done();
		}

		IPEndPoint Host(Peer host, Socket hostApp)
		{
			IPEndPoint hostRelay = null;
			// The host is given its game socket's port. The callback receives the relay address
			// that clients must be told.
			host.InitializeHosting(((IPEndPoint)hostApp.LocalEndPoint).Port, (ip, port) => hostRelay = new IPEndPoint(IPAddress.Parse(ip), port));
			Assert.True(Pump(() => hostRelay != null), "host got no relay endpoint: " + fatalError);
			return hostRelay;
		}

		IPEndPoint Connect(Peer client, IPEndPoint hostRelay)
		{
			IPEndPoint bridge = null;
			// Only the IPv4 bridge is kept, since IPv6 is disabled in every config.
			client.InitializeClient(hostRelay, (v4, v6) => bridge = v4);
			Assert.True(Pump(() => bridge != null, 15000), "client never became ready: " + fatalError);
			return bridge;
		}

		// Datagrams both ways through the bridge endpoints. The host's side of ICE may select its pair
		// a check later than the client's, and drops what arrives before ("No bridge found for peer"),
		// so the first datagram is sent again, as a game resends, until one arrives.
		void Exchange(IPEndPoint clientBridge, Socket hostApp)
		{
			Socket clientApp = Bind();
			EndPoint from = new IPEndPoint(IPAddress.Any, 0);
			byte[] buffer = new byte[1500];
			for (int i = 0; i < 3; i++)
			{
				// Only the first datagram is retried. With tries at 3, the do-while sends, pumps
				// up to 1 s, and repeats while --tries stays above 0, which gives at most 3 sends.
				// Later rounds send once.
				int tries = i == 0 ? 3 : 1;
				do clientApp.SendTo(Encoding.UTF8.GetBytes("to host " + i), clientBridge);
				while (!Pump(() => hostApp.Available > 0, 1000) && --tries > 0);
				Assert.True(hostApp.Available > 0, "nothing reached the host");
				Assert.Equal("to host " + i, Encoding.UTF8.GetString(buffer, 0, hostApp.ReceiveFrom(buffer, ref from)));

				// The host replies to the address its datagram came from, the host peer's
				// forwarding socket, and the peer carries the reply back to the client.
				hostApp.SendTo(Encoding.UTF8.GetBytes("to client " + i), from);
				Assert.True(Pump(() => clientApp.Available > 0, 3000), "nothing reached the client");
				Assert.Equal("to client " + i, Encoding.UTF8.GetString(buffer, 0, clientApp.ReceiveFrom(buffer, ref from)));
			}
		}

		[Fact]
		public void RelayServerIsChosenByLatencyWhenSeveralAreGiven()
		{
			IceConfig config = Config();
			config.iceServerAddress = "auto.connect.relay.example"; // every region's address points at 127.0.0.1
			Peer host = NewPeer(config);

			IPEndPoint hostRelay = Host(host, Bind());

			// The relay address given to the host must match an allocation the relay server holds.
			Assert.True(relay.HasAllocation(hostRelay));
		}

		[Fact]
		public void GatheringAllocatesARelayAndRefreshesIt()
		{
			IceConfig config = Config();
			config.RelayLifetime = 2;
			config.RelayRefreshTime = 1;
			Peer host = NewPeer(config);

			IPEndPoint hostRelay = Host(host, Bind());
			// Nothing is awaited; this only pumps for 4 s so refreshes must run for the allocation
			// to survive.
			Pump(() => false, 4000); // twice the lifetime: only refreshes keep it

			Assert.True(relay.HasAllocation(hostRelay));
		}

		[Fact]
		public void TwoClientsConnectingAtOnceBothExchangeDataWithTheHost()
		{
			Socket hostApp = Bind();
			IPEndPoint hostRelay = Host(NewPeer(Config()), hostApp);
			IPEndPoint[] bridges = new IPEndPoint[2];
			// Both clients start before any pumping, so their connection work overlaps against the
			// same host.
			NewPeer(Config()).InitializeClient(hostRelay, (v4, v6) => bridges[0] = v4);
			NewPeer(Config()).InitializeClient(hostRelay, (v4, v6) => bridges[1] = v4);
			Assert.True(Pump(() => bridges[0] != null && bridges[1] != null, 15000), "a client never became ready: " + fatalError);

			Exchange(bridges[0], hostApp);
			Exchange(bridges[1], hostApp);
		}

		[Fact]
		public void ClientGetsPermissionsAndBridgeEndPointsAfterIce()
		{
			IPEndPoint hostRelay = Host(NewPeer(Config()), Bind());
			Peer client = NewPeer(Config());

			IPEndPoint bridge = Connect(client, hostRelay);

			Assert.Equal(IPAddress.Loopback, bridge.Address);
			Assert.True(relay.PermissionCount >= 2); // one on each relay, the host's one through the relay-to-relay form
			Assert.NotEqual(ConnectionType.NONE, client.latestConnectionType);
		}

		[Fact]
		public void DataCrossesTheRelayOverChannels()
		{
			Socket hostApp = Bind();
			IceConfig hostConfig = Config();
			// Both sides are forced to relay only, so the selected pair must cross the relay.
			hostConfig.forceRelayOnly = true;
			IPEndPoint hostRelay = Host(NewPeer(hostConfig), hostApp);
			IceConfig clientConfig = Config();
			clientConfig.forceRelayOnly = true;
			Peer client = NewPeer(clientConfig);

			Exchange(Connect(client, hostRelay), hostApp);

			Assert.Equal(ConnectionType.RELAY, client.latestConnectionType);
			// Data must have travelled as ChannelData, not only as Send or Data indications.
			Assert.True(relay.ChannelDataCount > 0);
		}

		[Fact]
		public void DataCrossesADirectPairOnThisMachine()
		{
			Socket hostApp = Bind();
			IPEndPoint hostRelay = Host(NewPeer(Config()), hostApp);
			Peer client = NewPeer(Config());
			IPEndPoint clientBridge = Connect(client, hostRelay);
			Bind().SendTo(new byte[0], clientBridge); // an empty datagram: nothing to forward, and the bridge goes on receiving

			Exchange(clientBridge, hostApp);

			Assert.Equal(ConnectionType.DIRECT, client.latestConnectionType);
		}

		[Fact]
		public void HostWithNoUsableAddressEndsGatheringWithoutACandidate()
		{
			List<string> log = new List<string>();
			Logger.logger = (message) => { lock (log) log.Add(message); };
			IceConfig config = Config();
			config.iceServerAddress = "::1"; // a relay for IPv6 only, while IPv6 is off: no host candidate

			NewPeer(config).InitializeHosting(((IPEndPoint)Bind().LocalEndPoint).Port);

			// The list is read under the same lock the logger takes when it adds a message.
			Assert.True(Pump(() => { lock (log) return log.Any(m => m.Contains("No primary candidate")); }, 5000), "gathering did not end");
		}

		[Fact]
		public void TeardownReleasesTheAllocationsOnTheServer()
		{
			Socket hostApp = Bind();
			Peer host = NewPeer(Config());
			IPEndPoint hostRelay = Host(host, hostApp);
			Peer client = NewPeer(Config());
			IPEndPoint clientBridge = Connect(client, hostRelay);
			// One allocation for the host and one for the client.
			Assert.Equal(2, relay.AllocationCount);

			client.EndSession(clientBridge);
			client.Dispose();
			host.Dispose();

			// Release reaches the server only as peers act, so the count is polled for up to 3 s.
			Assert.True(Pump(() => relay.AllocationCount == 0, 3000));
		}

		[Fact]
		public void WrongPasswordFailsTheAllocationAndTellsTheCaller()
		{
			Peer host = NewPeer(Config(password: "wrong"));
			bool prepared = false;

			host.InitializeHosting(((IPEndPoint)Bind().LocalEndPoint).Port, (ip, port) => prepared = true);

			Assert.True(Pump(() => fatalError != null));
			Assert.Equal("Failed to connect to relay server", fatalError);
			Assert.False(prepared);
			// The failed allocation leaves nothing on the server, and the prepared callback never
			// fired.
			Assert.Equal(0, relay.AllocationCount);
		}

		[Fact]
		public void ServerNotAnsweringTimesOutAndTellsTheCaller()
		{
			// The peer's requests go to this bound socket, which never replies.
			Socket silent = Bind(); // bound, never answers
			IceConfig config = Config(port: ((IPEndPoint)silent.LocalEndPoint).Port);
			// A 0.05 request timeout makes the failure come quickly.
			config.RequestTimeout = 0.05f;
			config.iceServerAddress = "auto.connect.relay.example"; // every region silent: the choice by latency ends after its 1 s ping
			Peer host = NewPeer(config);

			host.InitializeHosting(((IPEndPoint)Bind().LocalEndPoint).Port);

			Assert.True(Pump(() => fatalError != null, 5000));
			Assert.Equal("Failed to connect to relay server", fatalError);
			// Unread datagrams on the silent socket show the requests were sent there and not lost
			// before leaving the peer.
			Assert.True(silent.Available > 0); // the requests did arrive
		}
	}
}
