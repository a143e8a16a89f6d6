// Stand-in for a running S-ARGAME game module (a Unity program started by the editor): serves the scene model of
// model.json on 127.0.0.1 (see GameModuleServer) and writes the process-info file the editor polls while it runs.
//   GameModule [--port N] [--model PATH] [--module-name NAME]   (other arguments are accepted and ignored)
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Tabula.PWG.SARGAME;
using Tabula.SharedObjectMap;

namespace Tabula.GameModule
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = ConnectionInfo.DefaultRpcPort;
            string model_path = Path.Combine(AppContext.BaseDirectory, "model.json");
            string module_name = "GameModule";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--model": model_path = args[++i]; break;
                    case "--module-name": module_name = args[++i]; break;
                }
            }

            var server = new GameModuleServer(model_path);
            int exit_code = 0;
            var quit = new ManualResetEventSlim();
            server.OnQuit = (code) => { exit_code = code; quit.Set(); };
            using var on_term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, (c) => { c.Cancel = true; quit.Set(); });
            using var on_int = PosixSignalRegistration.Create(PosixSignal.SIGINT, (c) => { c.Cancel = true; quit.Set(); });

            server.Start(port);
            ProcessInfo.Write(module_name);
            Console.WriteLine($"GameModule '{module_name}' listening on 127.0.0.1:{server.Port} ({model_path})");

            quit.Wait();
            server.Stop();
            ProcessInfo.Remove();
            return exit_code;
        }
    }
}
