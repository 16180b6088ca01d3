/*
 * Lets add-in code send named events to the host's statistics provider. Provider and logger are
 * static, set once under a lock by the first constructor that finds them empty; later instances
 * ignore their arguments and share that pair.
 */
using Lime;
using Lime.Net.Stats;
using System.Linq;

namespace Nordalix.AutoUpdate.Logging {
    /// <summary>
    /// Creates a StatsProvider from Lime.Net for usage in the AutoUpdateAddin.
    /// </summary>
    public class LimeStatsProvider {
        internal static StatsProvider _statsProvider = null;
        internal static ILogger _log = null;

        internal static readonly object @lock = new object();

        public LimeStatsProvider(Application Application, ILogger Log) {
            lock (@lock) {
                if(_statsProvider == null) {
                    _statsProvider = (StatsProvider)Application.StatsProvider;
                    _log = Log;
                }
            }
        }

        public void LogStatEvent(string Event) {
            try {
                _statsProvider.SendStatEvent(Event);
            } catch {
                // Any send failure is swallowed and logged as a warning with the event text.
                _log.Warn("Failed to send event to StatsProvider: \n {0}", Event);
            }
        }
    }
}
