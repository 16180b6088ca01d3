using System;


namespace Nordalix.AutoUpdate.Logging
{
	public class LimeLoggerFactory : ILoggerFactory, IDisposable
	{
		// Since all Lime Addins uses the same process and factory object in Lime is so slow that
		// we can't set it up for every added that is loaded, we need to use this active variable
		// to be able to use the same object for every call.
		internal static Lime.Application Application;

		private SafeLimeLogger _safeLogger;

		public LimeLoggerFactory()
		{
			_safeLogger = new SafeLimeLogger(
				((Nordalix.Logger.ILoggerFactory)Application.LoggerFactory).CreateLogger("General", "AutoUpdateAddin"));
		}

		public ILogger GetLogger(string loggerName)
		{
			return new LimeLogger(_safeLogger, loggerName);
		}

		public void Dispose()
		{
			try
			{
				if (_safeLogger != null)
				{
					_safeLogger.Dispose();
					_safeLogger = null;
				}
			}
			catch
			{
			}
		}
	}
}
