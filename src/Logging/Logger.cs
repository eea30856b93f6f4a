/*
 * Appends leveled, timestamped lines to a per-name log file in the temporary folder. GetLogger
 * returns one shared instance per name, created under a lock on the static cache, so all callers
 * using a name write to the same file. Each write opens, appends and closes the file while holding
 * a lock on the instance, which keeps lines from concurrent threads whole.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Logging
{
	public interface ILogger
	{
		void Info(string message, Exception exception);
		void Info(string format, params object[] args);
		void Warning(string message, Exception exception);
		void Warning(string format, params object[] args);
		void Critical(string message, Exception exception);
		void Critical(string format, params object[] args);
	}

	/// <summary>
	/// Writes timestamped lines to "&lt;name&gt;.log" in the user's temporary folder.
	/// </summary>
	public class Logger : ILogger
	{
		/// <summary>
		/// Keyed by logger name; entries are never removed.
		/// </summary>
		private static readonly Dictionary<string, Logger> Loggers = new Dictionary<string, Logger>();
		private readonly string _path;

		private Logger(string path)
		{
			_path = path;
		}

		public static ILogger GetLogger(string name)
		{
			lock (Loggers)
			{
				if (!Loggers.TryGetValue(name, out var logger))
				{
					logger = new Logger(Path.Combine(Path.GetTempPath(), name + ".log"));
					Loggers[name] = logger;
				}
				return logger;
			}
		}

		/// <summary>
		/// The exception's ToString, with its stack trace, follows the message after one space.
		/// </summary>
		public void Info(string message, Exception exception) => Write("INFO", message + " " + exception);
		public void Info(string format, params object[] args) => Write("INFO", Format(format, args));
		public void Warning(string message, Exception exception) => Write("WARNING", message + " " + exception);
		public void Warning(string format, params object[] args) => Write("WARNING", Format(format, args));
		public void Critical(string message, Exception exception) => Write("CRITICAL", message + " " + exception);
		public void Critical(string format, params object[] args) => Write("CRITICAL", Format(format, args));

		private static string Format(string format, object[] args)
		{
			// Without arguments the text is written as is, so braces in a plain message are not
			// read as placeholders.
			return args == null || args.Length == 0 ? format : string.Format(format, args);
		}

		private void Write(string level, string text)
		{
			lock (this)
			{
				File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {text}{Environment.NewLine}");
			}
		}
	}
}
