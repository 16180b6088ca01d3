using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Nordalix.AutoUpdate
{
	public static class WebRequestExtensions
	{
		// If cancellationToken is provided (not CancellationToken.None)
		// the request will be aborted when calling Cancel on the 
		// CancellationTokenSource belonging to the token.
		public static Task<WebResponse> GetResponseAsync(
			this WebRequest request,
			CancellationToken token)
		{
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}

			var completionSource = new TaskCompletionSource<WebResponse>();

			// If timeout occurs, set this to true.
			var isAborted = false;

			// The async callback which is called when a response is
			// available or timeout occurs.
			var responseReceivedCallback = new AsyncCallback(result =>
			{
				try
				{
					// If result is not complete,
					// EndGetResponse will wait for completion
					completionSource.TrySetResult(request.EndGetResponse(result));
				}
				catch (WebException ex)
				{
					if (isAborted)
					{
						completionSource.TrySetException(
							new WebException(
								"No response was received during the time-out period for a request.",
								WebExceptionStatus.Timeout));
					}
					else if (token.IsCancellationRequested)
					{
						completionSource.TrySetCanceled();
					}
					else
					{
						completionSource.TrySetException(ex);
					}
				}
				catch (Exception ex)
				{
					completionSource.TrySetException(ex);
				}
			});

			var result = request.BeginGetResponse(responseReceivedCallback, null);

			if (!result.IsCompleted)
			{
				if (request.Timeout != Timeout.Infinite)
				{
					// The delegate will be invoked if a timeout occurs.
					var timeoutCallback = new WaitOrTimerCallback((state, timedOut) =>
					{
						if (timedOut)
						{
							isAborted = true;
							request.Abort();
						}
					});

					// Register for a timeout on
					// a thread pool thread.
					ThreadPool.RegisterWaitForSingleObject(
						result.AsyncWaitHandle,
						timeoutCallback,
						null,
						request.Timeout,
						true);
				}

				if (token != CancellationToken.None)
				{
					// The delegate will be invoked when the CancellationToken
					// is cancelled.
					var cancelCallback = new WaitOrTimerCallback((state, timedOut) =>
					{
						if (token.IsCancellationRequested)
							request.Abort();
					});

					// Only register once, and let go when the request is done
					var registration = ThreadPool.RegisterWaitForSingleObject(
						token.WaitHandle,
						cancelCallback,
						null,
						Timeout.Infinite,
						true);
					completionSource.Task.ContinueWith(task => registration.Unregister(null));
				}
			}

			return completionSource.Task;
		}
	}
}
