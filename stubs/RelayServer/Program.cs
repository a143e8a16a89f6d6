// Stand-in for DraraNor's relay server (the maker's own STUN/TURN server, which cannot be had here).
// Usage: RelayServer [port] [username] [password]   (listens on 127.0.0.1 only)
using System;
using System.Threading;

namespace RelayServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 3478;
			string username = args.Length > 1 ? args[1] : "demo";
			string password = args.Length > 2 ? args[2] : "demo-password";
			DraraNor.Logger.logger = Console.WriteLine;

			using (TurnServer server = new TurnServer(port, username, password, Console.WriteLine))
			{
				Console.WriteLine("Relay server listening on " + server.EndPoint + " (user " + username + ")");
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
