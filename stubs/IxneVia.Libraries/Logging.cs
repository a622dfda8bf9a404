// Stand-in for the maker's IxneVia.Client.CommonUtils.Logging: a logger that writes to the console's error stream.
using System;

namespace IxneVia.Client.CommonUtils.Logging
{
	public interface ILogger
	{
		void LogInfo(string format, params object[] args);
		void LogWarning(string format, params object[] args);
		void LogError(string format, params object[] args);
		void LogErrorEx(string message, Exception e = null);
	}

	public static class LogHelper
	{
		// A logger that is not verbose leaves out the information messages.
		public static ILogger GetLogger(bool verbose = true)
		{
			return new ConsoleLogger(verbose);
		}
	}

	class ConsoleLogger : ILogger
	{
		readonly bool _verbose;

		public ConsoleLogger(bool verbose)
		{
			_verbose = verbose;
		}

		public void LogInfo(string format, params object[] args)
		{
			if (_verbose)
			{
				Write("INFO", format, args);
			}
		}

		public void LogWarning(string format, params object[] args)
		{
			Write("WARNING", format, args);
		}

		public void LogError(string format, params object[] args)
		{
			Write("ERROR", format, args);
		}

		public void LogErrorEx(string message, Exception e = null)
		{
			Write("ERROR", e == null ? message : message + Environment.NewLine + e);
		}

		// Messages hold JSON braces: they are formatted only when arguments are given.
		static void Write(string level, string format, params object[] args)
		{
			string message = args == null || args.Length == 0 ? format : string.Format(format, args);
			Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
		}
	}
}
