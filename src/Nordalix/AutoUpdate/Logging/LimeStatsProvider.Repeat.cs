/*
 * Shares one host statistics provider and logger across all instances: the first constructor call
 * stores them under a lock and later calls ignore their arguments; LogStatEvent turns any send
 * failure into a warning.
 */
namespace Nordalix.AutoUpdate.Logging
{
	public class LimeStatsProvider
	{
		internal static readonly object @lock = new object();
		internal static Lime.Net.Stats.StatsProvider _statsProvider;
		internal static ILogger _log;

		public LimeStatsProvider(Lime.Application Application, ILogger Log)
		{
			lock (@lock)
			{
				if (_statsProvider == null)
				{
					_statsProvider = (Lime.Net.Stats.StatsProvider)Application.StatsProvider;
					_log = Log;
				}
			}
		}

		public void LogStatEvent(string Event)
		{
			try
			{
				_statsProvider.SendStatEvent(Event);
			}
			catch
			{
				_log.Warn("Failed to send event to StatsProvider: \n {0}", Event);
			}
		}
	}
}
