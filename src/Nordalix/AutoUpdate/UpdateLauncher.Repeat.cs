/*
 * Finds UpdateLauncher.exe through Windows Installer and starts it with the downloaded installer.
 * GetComponentPath maps a component code to its product code, then to the component's installed
 * path, and returns that path's directory.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;
using Nordalix.AutoUpdate.Logging;

namespace Nordalix.AutoUpdate
{
	/// <summary>
	/// Helper for running the UpdateLauncher.
	/// </summary>
	static class UpdateLauncher
	{
		// These are WinAPI functions which we need to
		// call in order to find the correct path.
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern uint MsiGetComponentPath(
			string szProduct,
			string szComponent, StringBuilder lpPathBuf, ref uint pcchBuf);
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern uint MsiGetProductCode(
			string szComponent, StringBuilder lpProductCodeBuf);

		private static string GetComponentPath(string component)
		{
			// 39 characters hold a braced product code GUID plus the terminating null.
			var productCode = new StringBuilder(39);
			MsiGetProductCode(component, productCode);

			var pathBufSize = (uint)1024;
			var pathBuf = new StringBuilder((int)pathBufSize);

			// pathBufSize passes the buffer size in and receives the path length back.
			MsiGetComponentPath(productCode.ToString(), component, pathBuf, ref pathBufSize);

			return Path.GetDirectoryName(pathBuf.ToString());
		}

		public static string GetExePath()
		{
			const string guidNo = "{C92A7940-8342-46C4-B885-3C493D97FFD3}";

			return Path.Combine(GetComponentPath(guidNo), "UpdateLauncher.exe");
		}

		public static void LaunchUpdateApp(Update update)
		{
			var log = LoggerFactory.Instance.GetLogger(nameof(UpdateLauncher));

			var launcherPath = GetExePath();
			var processPath = Process.GetCurrentProcess().MainModule.FileName;

			// With Restart true and a downloaded path P this builds --installer="P"
			// --args="/promptrestart /passive LaunchLime=1" --elevate --wait=LimeDummy.exe.
			var launcherArgs =
				$"--installer=\"{update.Path}\"" +
				$" --args=\"/promptrestart /passive LaunchLime={(update.Restart ? "1" : "0")}\"" +
				" --elevate";
			launcherArgs += " --wait=LimeDummy.exe";
			
			log.Debug(
				"Starting update launcher, path = {0}, arguments = {1}.",
				launcherPath,
				launcherArgs);

			var launcher = new ProcessStartInfo
			{
				FileName = launcherPath,
				Arguments = launcherArgs,
				UseShellExecute = true
			};

			var process = Process.Start(launcher);
			// This check only logs an early exit code; the method does not wait for the launcher.
			if (process.HasExited)
			{
				log.Debug(
					"Update launcher process has already exited with code {0}.",
					process.ExitCode);
			}
		}
	}
}
