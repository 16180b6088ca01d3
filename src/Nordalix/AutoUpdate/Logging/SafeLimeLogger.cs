using System.Runtime.InteropServices;

namespace Nordalix.AutoUpdate.Logging {

    /// <summary>
    /// LimeLogger has a very simple lifetime: when the client ends, it logs all queued entries to disk, and that's it.
    ///
    /// Unfortunately, Lime <em>also</em> unloads the Lime addin when logout is initiated *before* calling into
    /// any finaliser methods, and so we'll most certainly get a RPC error when the LDE.Logger unmanaged object disappears.
    ///
    /// This class solves this by the bluntest of ways: it ignores the lifetimes of all objects.
    /// This opens up a race: if the finaliser methods are called in an unexpected order, the log might get corrupted.
    /// Nothing bad can happen else, though, hence this snipped.
    /// </summary>
    public class SafeLimeLogger : System.IDisposable {
        private Nordalix.Logger.ILogger _limeLogger;

        public SafeLimeLogger(Nordalix.Logger.ILogger limeLogger) {
            _limeLogger = limeLogger;
        }
        public void Add(LDE.LogTypeEnum type, string location, string message) {
            switch(type) {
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
            Marshal.ReleaseComObject(_limeLogger);
            _limeLogger = null;
        }
    }
}
