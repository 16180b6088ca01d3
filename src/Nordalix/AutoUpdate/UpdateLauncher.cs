/*
 * Starts an external launcher that installs a downloaded update. The launcher's folder comes from
 * Windows Installer: the product code that owns a fixed component is looked up, then that
 * component's installed file path, whose directory is joined with UpdateLauncher.exe. The update's
 * path and restart flag go on the launcher's command line.
 */
namespace Nordalix.AutoUpdate
{
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;

	using Nordalix.AutoUpdate.Logging;

	internal static class UpdateLauncher
	{
		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern uint MsiGetComponentPath(
			string szProduct,
			string szComponent,
			StringBuilder lpPathBuf,
			ref uint pcchBuf);

		[DllImport("msi.dll", CharSet = CharSet.Unicode)]
		private static extern uint MsiGetProductCode(
			string szComponent,
			StringBuilder lpProductCodeBuf);

		private static string GetComponentPath(string component)
		{
			// 39 characters hold a braced GUID product code plus the terminating null.
			StringBuilder productCode = new StringBuilder(39);
			MsiGetProductCode(component, productCode);

			var pathLength = 1024u;
			StringBuilder pathBuilder = new StringBuilder((int)pathLength);
			MsiGetComponentPath(productCode.ToString(), component, pathBuilder, ref pathLength);

			return Path.GetDirectoryName(pathBuilder.ToString());
		}

		public static string GetExePath()
		{
			return Path.Combine(
				GetComponentPath("{C92A7940-8342-46C4-B885-3C493D97FFD3}"),
				"UpdateLauncher.exe");
		}

		public static void LaunchUpdateApp(Update update)
		{
			var log = LoggerFactory.Instance.GetLogger("UpdateLauncher");

			var updateLauncher = GetExePath();
			var commandLine =
				"--installer=\"" + update.Path +
				"\" --args=\"/passive /norestart LaunchLime=" + (update.Restart ? "1" : "0") +
				"\" --elevate";

			// This is to wait for the AutoUpdate Dummy importer
			commandLine += " --wait=LimeDummy.exe";

			log.Debug(
				"Starting update launcher, path = {0}, arguments = {1}.",
				updateLauncher,
				commandLine);

			var process = Process.Start(new ProcessStartInfo()
			{
				FileName = updateLauncher,
				Arguments = commandLine,
				UseShellExecute = true
			});

			if (process.HasExited)
			{
				log.Debug("Update launcher process has already exited with code {0}.", process.ExitCode);
			}
		}
	}
}
