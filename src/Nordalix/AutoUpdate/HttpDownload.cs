/*
 * Fetches a setup over HTTP into a GUID-named temporary file beside the destination and renames it
 * into place once the body is fully copied. An existing destination file is taken as a completed
 * download. The response wait and the copy both honour the cancellation token, and the final
 * address after redirects is returned internally.
 */
namespace Nordalix.AutoUpdate
{
	using System;
	using System.IO;
	using System.Net;
	using System.Reflection;
	using System.Threading;
	using System.Threading.Tasks;

	using Nordalix.AutoUpdate.Exceptions;
	using Nordalix.AutoUpdate.Logging;

	public class HttpDownload : IDownload
	{
		static readonly int CopyBufferSize = 81920;

		private static readonly ILogger Log =
			LoggerFactory.Instance.GetLogger(MethodBase.GetCurrentMethod().DeclaringType?.FullName);

		public string UserAgent { get; set; }

		public void Download(string url, string path, CancellationToken cancellationToken)
		{
			Log.Debug("Download {0} to destination {1}.", url, path);

			// The file exists and we have no content length, just assume we already finished download ok.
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
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = method;
			// 30 s to receive a response and 60 s for each read or write on the stream.
			req.Timeout = 30 * 1000;
			req.ReadWriteTimeout = 60 * 1000;
			req.AllowAutoRedirect = true;
			if (!string.IsNullOrEmpty(UserAgent))
			{
				req.UserAgent = UserAgent;
			}

			return req;
		}

		private string GetContent(string url, string path, CancellationToken token)
		{
			var tempPath = Path.Combine(Path.GetDirectoryName(path), Guid.NewGuid().ToString());
			try
			{
				using (var destination = File.Create(tempPath))
				{
					url = GetContent(CreateRequest(url, "GET"), destination, token);
				}

				if (File.Exists(tempPath))
				{
					// Moving only after the stream is closed keeps incomplete content away from
					// the path that Download checks.
					File.Move(tempPath, path);
				}

				return url;
			}
			finally
			{
				// Still present only if something failed before the move; it is deleted so partial
				// files don't pile up.
				if (File.Exists(tempPath))
				{
					File.Delete(tempPath);
				}
			}
		}

		private string GetContent(WebRequest request, Stream destination, CancellationToken token)
		{
			string url;
			Task<WebResponse> getResponseTask = request.GetResponseAsync(token);
			getResponseTask.Wait(token);
			using (WebResponse response = getResponseTask.Result)
			{
				Stream responseStream = response.GetResponseStream();
				if (responseStream == null)
				{
					throw new DownloadException("No response stream returned.");
				}

				// Wait(token) raises cancellation as OperationCanceledException and wraps other
				// copy errors in an AggregateException.
				responseStream.CopyToAsync(destination, CopyBufferSize, token).Wait(token);
				url = response.ResponseUri.AbsoluteUri;
			}

			return url;
		}
	}
}
