using System;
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
            // Only format when arguments are given, so a message with literal braces and no
            // arguments is logged as is instead of throwing FormatException.
            var line = arguments == null || arguments.Length == 0 ? message : string.Format(message, arguments);
            // While App is null the editor log is skipped, but the console copy still goes out
            // when asked.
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
