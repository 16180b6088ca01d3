/*
 * Discards every log call; the private constructor makes Instance the only object, which
 * LoggerFactory.GetLogger returns when no factory is found.
 */
namespace Nordalix.AutoUpdate.Logging
{
	internal class NullLogger : ILogger
	{
		public static readonly ILogger Instance = new NullLogger();

		private NullLogger()
		{
		}

		public void Debug(string message, params object[] values)
		{
		}

		public void Info(string message, params object[] values)
		{
		}

		public void Warn(string message, params object[] values)
		{
		}

		public void Error(string message, params object[] values)
		{
		}

		public void Fatal(string message, params object[] values)
		{
		}
	}
}
