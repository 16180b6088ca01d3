using Lime;
using System;

namespace Nordalix.AutoUpdate.Logging {

    /// <summary>
    /// Lime based logging.
    /// </summary>
    public class LimeLoggerFactory : ILoggerFactory, IDisposable {
        internal static Application Application;
        private SafeLimeLogger _safeLogger;

        public LimeLoggerFactory() {
            _safeLogger = new SafeLimeLogger(Application.LoggerFactory.CreateLogger("General", "AutoUpdateAddin"));
        }

        /// <summary>
        /// Gets a Lime logger.
        /// </summary>
        /// <returns>Log</returns>
        public ILogger GetLogger(string loggerName) {
            return new LimeLogger(_safeLogger, loggerName);
        }

        public void Dispose() {
            try {
                if(_safeLogger != null) {
                    _safeLogger.Dispose();
                    _safeLogger = null;
                }
            } catch {
                // ALWAYS, ALWAYS ignore exceptions when disposing.
                // Finaliser method or callers puts us at great risk.
            }
        }
    }
}
