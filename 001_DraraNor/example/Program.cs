// DraraNor example: a host peer and a client peer connect through the relay server stand-in
// (stubs/RelayServer, started here on 127.0.0.1), exchange a few datagrams through the loopback
// bridge endpoints the library hands out, print what arrived, and end the session.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DraraNor;
using DraraNor.Ice;
using RelayServer;

namespace DraraNor.Example
{
	public static class Program
	{
		const string USERNAME = "demo";
		const string PASSWORD = "demo-password";

		static Peer host;
		static Peer client;

		public static int Main(string[] args)
		{
			Logger.logger = Console.WriteLine;
			Logger.logLevel = Logger.Level.Warn;

			using (TurnServer relay = new TurnServer(0, USERNAME, PASSWORD))
			{
				Console.WriteLine("Relay server stand-in on " + relay.EndPoint);

				// The host application listens on its own port; the host peer forwards the client's data there.
				Socket hostApp = Bind();
				host = new Peer(Config(relay));
				IPEndPoint hostRelay = null;
				host.InitializeHosting(((IPEndPoint)hostApp.LocalEndPoint).Port, (ip, port) => hostRelay = new IPEndPoint(IPAddress.Parse(ip), port));
				if (!Pump(() => hostRelay != null, 10000)) return Fail("host got no relay address");
				Console.WriteLine("Host is reachable at its relay address " + hostRelay);

				// The client connects to the host's relay address (which a game would pass on by matchmaking).
				client = new Peer(Config(relay));
				IPEndPoint clientBridge = null;
				client.InitializeClient(hostRelay, (v4, v6) => clientBridge = v4);
				if (!Pump(() => clientBridge != null, 15000)) return Fail("client did not connect");
				Console.WriteLine("Client connected (" + client.latestConnectionType + "); its bridge endpoint is " + clientBridge);

				Socket clientApp = Bind();
				IPEndPoint hostBridge = null;
				for (int i = 1; i <= 3; i++)
				{
					clientApp.SendTo(Encoding.UTF8.GetBytes("ping " + i + " from client"), clientBridge);
					EndPoint from;
					string text = Receive(hostApp, out from);
					if (text == null) return Fail("host received nothing");
					hostBridge = (IPEndPoint)from;
					Console.WriteLine("host   received: " + text);

					hostApp.SendTo(Encoding.UTF8.GetBytes("pong " + i + " from host"), hostBridge);
					text = Receive(clientApp, out from);
					if (text == null) return Fail("client received nothing");
					Console.WriteLine("client received: " + text);
				}

				client.EndSession(clientBridge);
				host.EndSession(hostBridge);
				client.Dispose();
				host.Dispose();
				Pump(() => relay.AllocationCount == 0, 3000);
				Console.WriteLine("Session ended; allocations left on the relay server: " + relay.AllocationCount);
				hostApp.Close();
				clientApp.Close();
			}
			return 0;
		}

		static IceConfig Config(TurnServer relay)
		{
			return new IceConfig
			{
				iceServerAddress = "127.0.0.1",
				icePort = (ushort)relay.EndPoint.Port,
				username = USERNAME,
				password = PASSWORD,
				enableIPv6 = false,
				onFatalError = (error) => Console.WriteLine("Fatal error: " + error),
			};
		}

		static Socket Bind()
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			return socket;
		}

		// Peer.Update() delivers the library's callbacks; a caller calls it regularly from the thread that made the Peer.
		static bool Pump(Func<bool> done, int timeoutMs)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
			while (!done())
			{
				if (DateTime.UtcNow > end) return false;
				host?.Update();
				client?.Update();
				Thread.Sleep(10);
			}
			return true;
		}

		static string Receive(Socket socket, out EndPoint from)
		{
			from = new IPEndPoint(IPAddress.Any, 0);
			if (!Pump(() => socket.Available > 0, 3000)) return null;
			byte[] buffer = new byte[1500];
			int count = socket.ReceiveFrom(buffer, ref from);
			return Encoding.UTF8.GetString(buffer, 0, count);
		}

		static int Fail(string why)
		{
			Console.WriteLine("Example failed: " + why);
			return 1;
		}
	}
}
