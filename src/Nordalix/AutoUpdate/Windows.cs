using System.Runtime.InteropServices;

namespace Nordalix.AutoUpdate {
    /// <summary>
    /// GetSystemMetrics constant for shutdown check
    /// </summary>
    public static class Windows {
        private const int SM_SHUTTINGDOWN = 0x2000;

        /// <summary>
        /// PInvoke declaration to check for shutdown
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int smIndex);

        /// <summary>
        /// Return if operating system is in shuttingdown state
        /// </summary>
        public static bool IsShuttingDown {
            get {
                return GetSystemMetrics(SM_SHUTTINGDOWN) != 0;
            }
        }
    }
}
