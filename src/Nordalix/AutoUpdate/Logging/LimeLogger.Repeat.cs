/*
 * Adapts ILogger to the host's log: Debug and Info only write to the trace listeners, while Warn,
 * Error and Fatal go to the host log through AddToLog, with Fatal recorded as an error.
 */
using System;
using System.Linq;

namespace Nordalix.AutoUpdate.Logging
{
	public class LimeLogger : ILogger
	{
		private readonly SafeLimeLogger _log;
		private readonly string _name;

		public LimeLogger(SafeLimeLogger log, string loggerName)
		{
			_log = log;

			// The name prefixes every message, so an empty one is rejected; log itself is not
			// checked.
			if (string.IsNullOrEmpty(loggerName))
				throw new ArgumentNullException("loggerName");

			_name = loggerName;
		}

		public void Debug(string message, params object[] values)
		{
			System.Diagnostics.Trace.WriteLine(_name + ": " + string.Format(message, values));
		}

		private void AddToLog(LDE.LogTypeEnum type, string message, object[] values)
		{
			try
			{
				// The first Exception among the values is appended after the formatted message, so
				// a call like Error("Failed to start.", e) records both the text and the
				// exception.
				var exception = values.FirstOrDefault(p => p is Exception);
				if (exception == null)
					_log.Add(type, _name, string.Format(message, values));
				else
					// Try and add as much information as possible to the log
					// but never crash because of that.
					_log.Add(type, _name,
						string.Format(message, values) + "\n" + exception);
			}
			catch (System.Runtime.InteropServices.InvalidComObjectException)
			{
				// Not really much to do here...
			}
		}

		public void Info(string message, params object[] values)
		{
			System.Diagnostics.Trace.WriteLine(_name + ": " + string.Format(message, values));
		}

		public void Warn(string message, params object[] values)
		{
			AddToLog(LDE.LogTypeEnum.lkLogTypeWarning, message, values);
		}

		public void Error(string message, params object[] values)
		{
			AddToLog(LDE.LogTypeEnum.lkLogTypeError, message, values);
		}

		public void Fatal(string message, params object[] values)
		{
			Error(message, values);
		}
	}
}
