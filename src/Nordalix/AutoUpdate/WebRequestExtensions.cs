/*
 * Turns a WebRequest's Begin/EndGetResponse pair into a Task that completes with the response,
 * faults or is canceled. The callback settles a TaskCompletionSource. Thread-pool waits on the
 * request's handle and on the token's handle abort the request on timeout or cancellation, and the
 * shared timeout flag lets the callback tell a timeout abort from a cancel.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Nordalix.AutoUpdate {

    /// <summary>
    /// Extensions for asynchronous web requests
    /// </summary>
    public static class WebRequestExtensions {
        /// <summary>
        /// Extension for doing asynchronous web requests using Tasks
        /// </summary>
        public static Task<WebResponse> GetResponseAsync(this WebRequest request, CancellationToken token) {
            if (request == null) {
                throw new System.ArgumentNullException("request");
            }

            bool timeout = false;

            var completionSource = new TaskCompletionSource<WebResponse>();

            AsyncCallback asyncCallback = delegate (IAsyncResult result) {
                try {
                    completionSource.TrySetResult(request.EndGetResponse(result));
                } catch (WebException webEx) {
                    // Abort makes EndGetResponse throw a WebException: a timeout abort becomes a
                    // Timeout-status WebException, a token abort a canceled task, anything else
                    // the original error.
                    if (timeout) {
                        completionSource.TrySetException(new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout));
                    } else if (token.IsCancellationRequested) {
                        completionSource.TrySetCanceled();
                    } else {
                        completionSource.TrySetException(webEx);
                    }
                } catch (System.Exception e) {
                    completionSource.TrySetException(e);
                }
            };

            var asyncResult = request.BeginGetResponse(asyncCallback, null);

            // A request that completed synchronously needs no timeout or cancellation wait.
            if (!asyncResult.IsCompleted) {
                // -1 is Timeout.Infinite; otherwise a one-shot wait aborts the request if the
                // response handle is still unsignaled after request.Timeout ms, 100000 by default.
                if (request.Timeout != -1) {
                    WaitOrTimerCallback timeoutCallback = delegate (object state, bool isTimedOut) {
                        if (isTimedOut) {
                            timeout = true;
                            request.Abort();
                        }
                    };

                    ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, timeoutCallback, null, request.Timeout, true);
                }

                if (token != CancellationToken.None) {
                    WaitOrTimerCallback cancellationCallback = delegate (object state, bool isTimedOut) {
                        if (token.IsCancellationRequested) {
                            request.Abort();
                        }
                    };

                    var registration = ThreadPool.RegisterWaitForSingleObject(token.WaitHandle, cancellationCallback, null, -1, true);
                    // Unregistering once the task settles, whatever the outcome, keeps the token
                    // wait from outliving the request.
                    completionSource.Task.ContinueWith(task => registration.Unregister(null));
                }
            }

            return completionSource.Task;
        }
    }
}
