namespace Nordalix.AutoUpdate
{
	using System;
	using System.IO;
	using System.Reflection;
	using System.Threading;

	using Logging;

	/// <summary>
	/// An IDownload handler for downloading updates from a network share.
	/// </summary>
	public class UncDownload : IDownload
	{
		// This class can handle resuming of downloads, as opposed to WebClient / HttpDownload
		private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.FullName);

		private CancellationToken _cancellationToken;

		public void Download(string url, string path, CancellationToken cancellationToken)
		{
			Log.Debug("Download {0} to destination {1}.", url, path);
			_cancellationToken = cancellationToken;

			// The file doesn't exist, assume we need to download
			var partial = File.Exists(path) ? new FileInfo(path).Length : 0;
			var full = new FileInfo(url).Length;

			if (partial > full)
			{
				Log.Info("File exists and is larger than reported by server, deleting.");
				File.Delete(path);
				GetContentWithResumeSupport(url, path);
			}
			else if (partial < full)
			{
				GetContentWithResumeSupport(url, path);
			}
			else
			{
				Log.Debug("File exists and is same size as reported by server, assuming already downloaded.");
			}
		}

		private void GetContentWithResumeSupport(string sourcePath, string destPath)
		{
			using (Stream source = File.OpenRead(sourcePath))
			using (Stream dest = File.OpenWrite(destPath))
			{
				// Resume by checking if we already have the file cached locally
				var partial = dest.Length;
				var buffer = new byte[4096];
				dest.Seek(0, SeekOrigin.End);
				source.Seek(partial, SeekOrigin.Begin);

				while (source.Position < source.Length)
				{
					dest.Write(buffer, 0, source.Read(buffer, 0, buffer.Length));
					if (_cancellationToken.IsCancellationRequested)
					{
						return;
					}
				}
			}

			Log.Debug("Download complete.");
		}
	}
}
