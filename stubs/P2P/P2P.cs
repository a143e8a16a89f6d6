// Stand-in for the maker's P2P connection library (not to be had here): a client names a service and the library,
// through the maker's relay/discovery service, attaches to where that service listens. Here the service is looked for
// on this machine: StartClient reports it ATTACHED at 127.0.0.1 and the port it listens on when something accepts a
// connection there, FAILED otherwise.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Tabula.SharedObjectMap;

namespace Tabula.PWGClient.P2P
{
    public static class P2P
    {
        public class ClientData
        {
            public enum State { ATTACHED, FAILED }

            public State status;
            public string ip;
            public int port;
        }

        public static void StartClient(string service_name, Func<ClientData, Task> on_status)
        {
            var data = new ClientData { status = ClientData.State.FAILED, ip = "127.0.0.1" };

            // the running module's shared model server
            if (service_name == "SharedModelRPC_Server_Net")
            {
                data.port = ConnectionInfo.DefaultRpcPort;
                try
                {
                    using (var tcp = new TcpClient())
                        if (tcp.ConnectAsync(data.ip, data.port).Wait(1000))
                            data.status = ClientData.State.ATTACHED;
                }
                catch (Exception) { }
            }

            on_status(data);
        }
    }
}
