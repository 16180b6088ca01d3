using System.Linq;
using System.Reflection;

namespace Nordalix.AutoUpdate.Logging {

    /// <summary>
    /// Very basic logger factory implementation.
    ///
    /// Cannot depend on NLog, as we do not know the version it will be loaded and cannot
    /// have any statically linked dependencies.
    /// </summary>
    public sealed class LoggerFactory {
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// Singleton.
        /// </summary>
        private static LoggerFactory _instance;

        private readonly ILoggerFactory _factoryObject;

        private LoggerFactory() {
            var interfaceType = typeof(ILoggerFactory);
            var availableTypes = System.AppDomain.CurrentDomain.GetAssemblies().SelectMany(GetAssemblyTypes).Where(p => interfaceType.IsAssignableFrom(p) && !p.IsInterface && p.GetConstructor(new System.Type[] { }) != null).ToList();

            if(availableTypes.Count > 1)
                throw new System.InvalidOperationException("More than one type that implement " + typeof(ILoggerFactory).FullName + " found: " + string.Join(", ", availableTypes.Select(t => t.FullName)));

            if(availableTypes.Count == 1)
                _factoryObject = System.Activator.CreateInstance(availableTypes[0], true) as ILoggerFactory;
        }
        private static System.Collections.Generic.IEnumerable<System.Type> GetAssemblyTypes(System.Reflection.Assembly assembly) {
            try {
                return assembly.GetTypes();
            } catch(System.Reflection.ReflectionTypeLoadException) {
                return System.Linq.Enumerable.Empty<System.Type>();
            }

        }

        public static LoggerFactory Instance {
            get {
                if (_instance == null) {
                    lock (_syncRoot) {
                        if (_instance == null) {
                            _instance = new LoggerFactory();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Returns a logger if any logger implementation is available, otherwise a no-op logger.
        /// </summary>
        public ILogger GetLogger(string name) {
            var ret = _factoryObject?.GetLogger(name);
            return ret ?? NullLogger.Instance;
        }
    }
    /// <summary>
    /// An empty logger
    ///
    /// Used if no log configuration has been setup so AU can continue to function normally
    /// </summary>
    internal class NullLogger : ILogger {
        public static readonly ILogger Instance = new NullLogger();

        private NullLogger() { }

        public void Debug(string message, params object[] values) { }
        public void Info(string message, params object[] values) { }
        public void Warn(string message, params object[] values) { }
        public void Error(string message, params object[] values) { }
        public void Fatal(string message, params object[] values) { }
    }
}
