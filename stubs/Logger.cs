// Stands in for the host program's logger (the host program is not available here).
// Holds only what the gateway calls: it writes the lines its level lets through.
using System;

namespace util.com.magicsoftware.util
{
	public sealed class Logger
	{
		public enum LogLevels
		{
			None = 0,
			Support = 1,
			Development = 2,
			Basic = 3
		}

		private static readonly Logger instance = new Logger();

		private Logger()
		{
		}

		public static Logger Instance
		{
			get { return instance; }
		}

		// nothing is written at None, the default
		public LogLevels LogLevel { get; set; } = LogLevels.None;

		// a development line: written at Development and above
		public void WriteDevToLog(string msg)
		{
			if (LogLevel >= LogLevels.Development)
				Write(msg);
		}

		// a support line (logSupport true): written at Support and above;
		// with logSupport false it counts as a development line
		public void WriteSupportToLog(string msg, bool logSupport)
		{
			if (LogLevel >= (logSupport ? LogLevels.Support : LogLevels.Development))
				Write(msg);
		}

		// the lines go to Console.Error
		private void Write(string msg)
		{
			Console.Error.WriteLine(msg);
		}
	}
}
