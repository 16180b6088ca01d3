using System;
using System.Runtime.InteropServices;

namespace Nordalix.AutoUpdate.Logging
{
	public class SafeLimeLogger : IDisposable
	{
		// Since all Lime addins are sharing the same process and thereof the same logger
		// we need a 'safe' logger that can be recreated every time. This simplifies the
		// logging and also prevents the application to crash because of the extreme complexity
		// of the logger.
		private Nordalix.Logger.ILogger _limeLogger;

		public SafeLimeLogger(Nordalix.Logger.ILogger limeLogger)
		{
			_limeLogger = limeLogger;
		}

		public void Add(LDE.LogTypeEnum type, string location, string message)
		{
			switch (type)
			{
				case LDE.LogTypeEnum.lkLogTypeWarning:
					_limeLogger.LogWarning(message + " (" + location + ")");
					break;

				case LDE.LogTypeEnum.lkLogTypeError:
					_limeLogger.LogError(message + " (" + location + ")");
					break;

				default:
					_limeLogger.Log(message + " (" + location + ")");
					break;
			}
		}

		public void Dispose()
		{
			// By being extra careful WRT freeing the COM object, the
			// VB6 login bug is resolved.
			Marshal.ReleaseComObject(_limeLogger);
			_limeLogger = null;
		}
	}
}
