/*
 * Copies an installer from a file-system path, resuming a partial copy: the local file's length
 * decides whether to delete and restart, append the rest, or treat the copy as done.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Nordalix.AutoUpdate.Logging;

namespace Nordalix.AutoUpdate
{
    public class UncDownload : IDownload
    {
        private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.FullName);
        private CancellationToken _cancellationToken;

        public void Download(string url, string path, CancellationToken cancellationToken)
        {
            Log.Debug("Download {0} to destination {1}.", url, path);
            _cancellationToken = cancellationToken;

            var downloadedSize = 0L;
            if (File.Exists(path))
            {
                downloadedSize = new FileInfo(path).Length;
            }

            // Example: a local file of 4096 bytes and a source of 10000 bytes resumes from byte
            // 4096; a local file larger than the source is deleted and copied from zero; equal
            // sizes mean nothing is copied.
            var serverFileSize = new FileInfo(url).Length;
            if (downloadedSize > serverFileSize)
            {
                Log.Info("File exists and is larger than reported by server, deleting.");
                File.Delete(path);
                downloadedSize = 0;
            }

            if (downloadedSize < serverFileSize)
            {
                GetContentWithResumeSupport(url, path);
                return;
            }

            Log.Debug("File exists and is same size as reported by server, assuming already downloaded.");
        }

        private void GetContentWithResumeSupport(string sourcePath, string destPath)
        {
            using (var source = File.OpenRead(sourcePath))
            using (var dest = File.OpenWrite(destPath))
            {
                var destStart = dest.Length;
                var buffer = new byte[4 * 1024];

                dest.Seek(0, SeekOrigin.End);
                source.Seek(destStart, SeekOrigin.Begin);

                // Cancellation is checked after each 4 KB chunk; returning leaves the partial
                // file, which the next call resumes, and skips the completion log.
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
