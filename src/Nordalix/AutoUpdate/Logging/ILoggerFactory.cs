using System;

namespace Nordalix.AutoUpdate.Logging
{
	/// <summary>
	/// Factory for creating standard loggers.
	/// </summary>
	public interface ILoggerFactory : IDisposable
	{
		/// <summary>
		/// Gets the logger.
		/// </summary>
		/// <param name="loggerName"> Name of the logger. </param>
		/// <returns>
		/// The instance of <see cref="ILogger" />.
		/// </returns>
		ILogger GetLogger(string loggerName);
	}
}
