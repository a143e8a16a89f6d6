using System;

namespace Tabula.Log
{
    // the default log: the console, and the app's log file once LocalAppConfig exists
    public class Logger
    {
        public static Logger DefaultLog { get; } = new Logger();

        public void WriteLine(string message)
        {
            Console.WriteLine(message);
            LocalAppConfig.Instance?.log(message);
        }

        public void logException(string message, Exception ex)
        {
            Console.WriteLine($"{message}: {ex}");
            LocalAppConfig.Instance?.logException(message, ex);
        }
    }
}
