/*
 * Downloads a setup over HTTP into a temporary file in the destination folder and moves it into
 * place only after the whole body was copied. An interrupted transfer therefore never leaves a
 * partial file at the destination path. Any existing destination file counts as finished, and
 * cancellation is honoured while waiting for the response and while copying.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Nordalix.AutoUpdate.Exceptions;
using Nordalix.AutoUpdate.Logging;

namespace Nordalix.AutoUpdate
{
    public class HttpDownload : IDownload
    {
        /// <summary>
        /// 60 s allowed for each stream read or write; TimeOut is half of it, 30 s, for getting the
        /// response.
        /// </summary>
        private const int ReadWriteTimeout = 60000; // ms
        private const int TimeOut = ReadWriteTimeout / 2;  // ms
        private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(MethodBase.GetCurrentMethod().DeclaringType?.FullName);
        private static readonly int CopyBufferSize = 81920;

        public string UserAgent { get; set; }

        public void Download(string url, string path, CancellationToken cancellationToken)
        {
            Log.Debug("Download {0} to destination {1}.", url, path);

            // No size check is made: any file at the path, whatever its length, ends the call.
            if (File.Exists(path))
            {
                Log.Debug("File exists, assuming already downloaded.");
                return;
            }

            GetContent(url, path, cancellationToken);

            Log.Debug("Download Complete");
        }

        private WebRequest CreateRequest(string url, string method)
        {
            var request = WebRequest.Create(url);
            request.Method = method;
            request.Timeout = TimeOut;

            // The cast throws InvalidCastException for a URL that does not produce an HTTP
            // request.
            var http = (HttpWebRequest) request;
            http.ReadWriteTimeout = ReadWriteTimeout;
            http.AllowAutoRedirect = true;
            if (!string.IsNullOrEmpty(UserAgent))
            {
                http.UserAgent = UserAgent;
            }

            return request;
        }

        // This downloads to a temporary file, and then moves the file to destination.
        private string GetContent(string url, string path, CancellationToken token)
        {
            // The temp name is a new GUID in the same folder, so the move stays on one volume and
            // can't clash with the setup's name.
            var tempFile = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString());
            try
            {
                using (var destination = File.Create(tempFile))
                {
                    var request = CreateRequest(url, "GET");
                    url = GetContent(request, destination, token);
                }

                if (File.Exists(tempFile))
                {
                    File.Move(tempFile, path);
                }

                return url;
            }
            finally
            {
                // After a successful move no temp file remains; after a failure the partial file
                // is deleted here.
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
        }

        private string GetContent(WebRequest request, Stream destination, CancellationToken token)
        {
            var responseTask = request.GetResponseAsync(token);
            // Wait(token) throws OperationCanceledException when cancelled, which the handler logs
            // as a cancelled download.
            responseTask.Wait(token);
            using (var response = responseTask.Result)
            {
                var stream = response.GetResponseStream();
                if (stream != null)
                {
                    stream.CopyToAsync(destination, CopyBufferSize, token).Wait(token);
                }
                else
                {
                    throw new DownloadException("No response stream returned.");
                }

                // The address after redirects, returned up to the private caller only.
                return response.ResponseUri.AbsoluteUri;
            }
        }
    }
}
