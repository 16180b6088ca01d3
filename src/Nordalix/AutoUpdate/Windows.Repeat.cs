/*
 * Reports whether Windows is shutting down: GetSystemMetrics(SM_SHUTTINGDOWN) returns nonzero
 * during shutdown.
 */
using System.Runtime.InteropServices;

namespace Nordalix.AutoUpdate
{
	public static class Windows
	{
		const int SM_SHUTTINGDOWN = 0x00002000;

		[DllImport("user32.dll")]
		static extern int GetSystemMetrics(int smIndex);


		public static bool IsShuttingDown
		{
			get { return GetSystemMetrics(SM_SHUTTINGDOWN) != 0; }
		}
	}
}
