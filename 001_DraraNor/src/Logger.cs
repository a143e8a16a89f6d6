/*
 * Logs through settable delegates; each message gets the tag and the milliseconds since the
 * stopwatch started.
 */
using System;
using System.Diagnostics;

namespace DraraNor
{
	public static class Logger
	{
		private const string TAG = "DraraNor";
		public static Action<string> logger;
		public static Action<string> warnLogger;
		public static Action<string> errorLogger;
		public enum Level
		{
			Developer,
			Debug,
			Info,
			Warn,
			Error,
			Fatal
		}
		
		public static Level logLevel;

		public static Level defaultLogLevel = Level.Info;
		
		public static Stopwatch time = Stopwatch.StartNew();

		public static void Log(string msg)
		{
			if (logger == null) throw new Exception("No logger Action set. Can not log.");

			// This overload has no level of its own: it writes only while logLevel is at most
			// defaultLogLevel, which is Info by default.
			if (logLevel <= defaultLogLevel)
			{
				logger(TAG + " [" + time.ElapsedMilliseconds + "]: " + msg);
			}
		}

		public static void Log(string msg, Level level)
		{
			Action<string> log = logger;
			// Warn goes to warnLogger and Error or Fatal to errorLogger when set, else to logger;
			// logLevel, Developer unless set, drops lower levels.
			if (level == Level.Warn && warnLogger != null) log = warnLogger;
			if (level >= Level.Error && errorLogger != null) log = errorLogger;

			if (log == null) throw new Exception("No logger Action set. Can not log.");

			if (logLevel <= level)
			{
				log(TAG + " [" + time.ElapsedMilliseconds + "]: " + msg);
			}
		}
	}
}
