using System;
using System.Threading.Tasks;
using NetSparkleUpdater.Interfaces;

namespace Tabula.PWGClient
{
    // NetSparkle's log lines, written to the editor's log (and to the console when asked)
    public class NetSparkleSARGAMELogWriter : ILogger
    {
        readonly bool _to_console;

        public NetSparkleSARGAMELogWriter(bool to_console)
        {
            _to_console = to_console;
        }

        public void PrintMessage(string message, params object[] arguments)
        {
            var line = arguments == null || arguments.Length == 0 ? message : string.Format(message, arguments);
            PWG.SARGAME.SARGAME.App?.log("NetSparkle: " + line);
            if (_to_console)
                Console.WriteLine(line);
        }
    }

    // the scene the running module shows while it loads: whether it runs on the projection hardware (null: not known)
    public static class LoadingScene
    {
        public static bool? IsHardware;
    }
}

namespace Tabula.PWGClient.P2P
{
    // Reaching a module through the peer-to-peer relay (Config.UseP2P, off by default).
    // The editor has no relay configured, so an attach request reports FAILED and the editor connects directly.
    public static class P2P
    {
        public class ClientData
        {
            public enum State { ATTACHING, ATTACHED, FAILED }

            public State status;
            public string ip;
            public int port;
        }

        public static void StartClient(string service_name, Func<ClientData, Task> on_status)
        {
            on_status(new ClientData { status = ClientData.State.FAILED });
        }
    }
}
