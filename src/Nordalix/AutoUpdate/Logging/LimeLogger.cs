/*
 * Adapts the add-in's ILogger calls to the host log: warnings, errors and fatal entries go through
 * a shared SafeLimeLogger tagged with this logger's name, while debug and info reach only
 * System.Diagnostics.Trace. LimeLoggerFactory hands every logger it creates the same
 * SafeLimeLogger.
 */
namespace Nordalix.AutoUpdate.Logging {

    public class LimeLogger : ILogger {
        private readonly SafeLimeLogger _log;
        private readonly string _name;

        public LimeLogger(SafeLimeLogger log, string loggerName) {
            _log = log;
            // A null or empty name throws ArgumentNullException.
            if (string.IsNullOrEmpty(loggerName))
                throw new System.ArgumentNullException("loggerName");
            _name = loggerName;
        }

        public void Debug(string message, params object[] values) {
            System.Diagnostics.Trace.WriteLine($"{_name}: {string.Format(message, values)}");
        }

        private void AddToLog(LDE.LogTypeEnum type, string message, object[] values) {
            // Only InvalidComObjectException is swallowed; a FormatException from mismatched
            // placeholders still reaches the caller.
            try {
                // The first Exception among the format arguments is appended after a newline as
                // its full text, so Error("Save failed: {0}", ex) logs the formatted line and then
                // the exception with its stack trace.
                var e = System.Linq.Enumerable.FirstOrDefault(values, n => n is System.Exception);
                if(e == null)
                    _log.Add(type, _name, string.Format(message, values));
                else
                    _log.Add(type, _name, $"{string.Format(message, values)}\n{e}");
            } catch(System.Runtime.InteropServices.InvalidComObjectException) {
                // Not supposed to happen, but in case the unmanaged log reference is corrupt, let the caller continue doing their thang.
            }
        }
        public void Info(string message, params object[] values) => System.Diagnostics.Trace.WriteLine($"{_name}: {string.Format(message, values)}");
        public void Warn(string message, params object[] values) => AddToLog(LDE.LogTypeEnum.lkLogTypeWarning, message, values);
        public void Error(string message, params object[] values) => AddToLog(LDE.LogTypeEnum.lkLogTypeError, message, values);
        /// <summary>
        /// Fatal is logged as an ordinary error entry.
        /// </summary>
        public void Fatal(string message, params object[] values) => Error(message, values);
    }
}
