/*
 * Runs the periodic update check on a dedicated background thread: each pass asks the API for a
 * recommended release for the product, channel and current version, downloads its bootstrapper
 * into a versioned temp folder, and raises UpdateAvailable while a downloaded update is held.
 * Start creates the thread and Stop cancels the token source and joins it. Successful checks
 * repeat about daily on the stable channel and about every four hours elsewhere; failures back off
 * quadratically. After a successful download, folders of other versions of the same product are
 * deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;

using Nordalix.AutoUpdate.Exceptions;
using Nordalix.AutoUpdate.Logging;
using Nordalix.AutoUpdate.ReleaseInfo;

namespace Nordalix.AutoUpdate
{
    public class BackgroundUpdateHandler
    {
        private static readonly ILogger Log = LoggerFactory.Instance.GetLogger(typeof(BackgroundUpdateHandler).FullName);
        private readonly string _apiUrl;
        private readonly string _product;
        private readonly string _channel;
        private readonly Version _currentVersion;
        private readonly Version _maxVersion;
        /// <summary>
        /// Replaced by Start after a Stop so the handler can run again; the worker and
        /// DownloadUpdate both read the token from it.
        /// </summary>
        private CancellationTokenSource _cancellationSource;

        private readonly TimeSpan _downloadDelayWhenStarted;
        private Thread _backgroundThread;
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        /// <summary>
        /// Set only by a successful download and never cleared, so after one success the event is
        /// raised on every later pass that gets a recommendation.
        /// </summary>
        public Update AvailableUpdate { get; private set; }

        public BackgroundUpdateHandler(
            string apiUrl,
            string product,
            string channel,
            Version currentVersion,
            TimeSpan delayDownload,
            Version maxVersion
            )
        {
            if (apiUrl == null)
                throw new ArgumentNullException("apiUrl");

            if (product == null)
                throw new ArgumentNullException("product");

            _downloadDelayWhenStarted = delayDownload;
            // Trailing slashes are removed because a release's Path is appended to this URL
            // directly when downloading.
            _apiUrl = apiUrl.TrimEnd('/');
            // A null channel means stable, which also selects the 24-hour re-check interval.
            _channel = channel ?? "stable";
            _currentVersion = currentVersion;
            _maxVersion = maxVersion;
            _product = product;
            _cancellationSource = new CancellationTokenSource();

            Log?.Info($"BackgroundUpdateHandler: Initiating...\n\tUrl: {_apiUrl}\n\tProduct:{_product}\n\tChannel: {_channel}\n\tVersion: {_currentVersion}\n\tDownloadDelay: {_downloadDelayWhenStarted.TotalSeconds} s");
        }

        protected void OnUpdateAvailable()
        {
            UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs(AvailableUpdate));
        }

        public void Start()
        {
            // When a pinned maximum exists and the current version has reached it, no thread is
            // created; Stop then returns at once because _backgroundThread stays null.
            if (_maxVersion != null
                && _currentVersion >= _maxVersion
            )
            {
                // Don't startup if we're already on the recommended version
                return;
            }

            if (_backgroundThread != null)
            {
                throw new InvalidOperationException("Already started.");
            }

            // A token source cancelled by an earlier Stop would make the new worker exit at once,
            // so a fresh one is made.
            if (_cancellationSource.IsCancellationRequested)
            {
                _cancellationSource = new CancellationTokenSource();
            }

            _backgroundThread = new Thread(BackgroundThreadStart);
            _backgroundThread.Name = "Lime AutoUpdate";
            _backgroundThread.IsBackground = true;
            _backgroundThread.Priority = ThreadPriority.Lowest;
            _backgroundThread.Start(new BackgroundThreadParameters
            {
                CancellationToken = _cancellationSource.Token
            });
        }

        public void Stop()
        {
            if (_backgroundThread == null)
            {
                return;
            }

            try
            {
                _cancellationSource?.Cancel();
                if (_backgroundThread.IsAlive)
                {
                    // Waits up to five seconds for the worker to notice the cancellation, for
                    // example while it sleeps between checks or copies a download, before aborting
                    // it.
                    if (!_backgroundThread.Join(TimeSpan.FromMilliseconds(5000)))
                    {
                        Log?.Warn("BackgroundUpdateHandler: Aborting worker thread.");
                        _backgroundThread.Abort();
                    }
                }
            }
            catch (Exception e)
            {
                Log?.Error("BackgroundUpdateHandler: Exception during Stop, ignoring: " + e.Message + "\r\n" + e.StackTrace);
            }
            finally
            {
                // Cleared even when joining fails, so Start can run again afterwards.
                _backgroundThread = null;
            }
        }

        private ApiLatestVersion GetRecommendedUpdate()
        {
            var api = new Api(_apiUrl);
            return api.GetRecommendedUpdate(_channel, _product, _currentVersion, _maxVersion);
        }

        private string GetDestinationFolder(Version version)
        {
            return Path.Combine(
                Path.GetTempPath(),
                "Lime",
                "AutoUpdate",
                string.Format("{0}@{1}", _product, version)
            );
        }

        private string GetDestinationPath(Version version)
        {
            return Path.Combine(
                GetDestinationFolder(version),
                "setup-bootstrapper.exe"
            );
        }

        private void BackgroundThreadStart(object parameter)
        {
            var p = (BackgroundThreadParameters)parameter;
            // Seeding from a new GUID gives each worker a different jitter sequence.
            var random = new Random(Guid.NewGuid().GetHashCode());
            var errorCount = 0;
            TimeSpan delay;

            // The loop ends once the token's wait handle is signaled: WaitOne returns true on
            // cancellation and false when the delay runs out, which starts another pass.
            do
            {
                ApiLatestVersion recommendation = null;
                try
                {
                    // On success the next check comes after 24 hours on stable and 4 hours
                    // elsewhere, shifted by Random.Next(-30, 30), which is -30 to 29 minutes;
                    // stable thus gives 23.5 to about 24.5 hours.
                    recommendation = GetRecommendedUpdate();

                    // Re-check interval
                    delay = TimeSpan.FromHours(_channel == "stable" ? 24 : 4);

                    // add some randomness, +/- 30 minutes
                    delay = delay + TimeSpan.FromMinutes(random.Next(-30, 30));
                    // Resetting here makes the backoff start over after any successful check.
                    errorCount = 0;
                }
                catch (Exception e)
                {
                    errorCount++;
                    Log?.Error($"BackgroundUpdateHandler: Failed to check for recommended update. error={e}");

                    // wait 15 min * 1 + (0-15 min), 15 min * 4 + (0-15 min), 15 min * 9 + (0-15 min), ...
                    delay = TimeSpan.FromMinutes(15 * errorCount * errorCount);
                    // Worked numbers: the third failure in a row gives 15 * 3 * 3 = 135 minutes
                    // plus 0 to 14 minutes; there is no upper limit, so the wait keeps growing
                    // while failures continue.
                    delay = delay + TimeSpan.FromMinutes(random.Next(0, 15));
                }

                if (recommendation != null)
                {
                    // A failed download not caused by cancellation does not end the loop, and an
                    // update downloaded on an earlier pass, if any, is still announced below.
                    if (DownloadUpdate(recommendation) == false && p.CancellationToken.IsCancellationRequested)
                    {
                        // We were asked to cancel.
                        break;
                    }

                    if (AvailableUpdate != null)
                    {
                        OnUpdateAvailable();
                    }
                }

                Log?.Debug($"BackgroundUpdateHandler: Waiting for {delay.TotalHours} hours.");

                // Sleeps until the cancellation is signaled, or until the sleep period has elapsed.
                // Returns true if the wait period has elapsed (but not cancelled), false if cancellation is requested during the wait.
                if (p.CancellationToken.IsCancellationRequested)
                {
                    // Leaves without waiting when Stop has already cancelled during this pass.
                    break;
                }
            } while (p.CancellationToken.WaitHandle.WaitOne(delay) != true);

            Log?.Info("BackgroundUpdateHandler: Worker thread exited cleanly.");
        }

        private bool DownloadUpdate(ApiLatestVersion recommendation)
        {
            // The release's Path is appended to the API URL, so a UNC API URL yields a UNC source
            // and the file-copy downloader is used instead of HTTP.
            var source = new Uri(_apiUrl + recommendation.Path);
            var destinationPath = GetDestinationPath(recommendation.Version);

            Log?.Info($"BackgroundUpdateHandler: Preparing download...\n\tUrl: {source.AbsoluteUri}\n\tPath: {destinationPath}\n\tDelay: {_downloadDelayWhenStarted.TotalSeconds} s");

            // If set, by default, an update is delayed if the client application was just started. The delay is generally a few minutes.
            if (_downloadDelayWhenStarted.TotalSeconds > 0)
            {
                // This wait runs on every call, not only the first, and ends early when the token
                // is cancelled; the check below then turns cancellation into a false result.
                _cancellationSource.Token.WaitHandle.WaitOne(_downloadDelayWhenStarted);
            }

            if (_cancellationSource.IsCancellationRequested)
            {
                return false;
            }

            // Download the files...
            try
            {
                CreateDestinationFolder(destinationPath);
                IDownload downloader;
                if (!source.IsUnc)
                {
                    downloader = new HttpDownload();
                }
                else
                {
                    downloader = new UncDownload();
                }

                downloader.Download(source.ToString(), destinationPath, _cancellationSource.Token);

                AvailableUpdate = new Update
                {
                    Path = destinationPath,
                    Release = recommendation
                };
            }
            catch (OperationCanceledException)
            {
                Log?.Info("BackgroundUpdateHandler: Download canceled");
                return false;
            }
            catch (WebException exc) when (exc.Status == WebExceptionStatus.RequestCanceled)
            {
                // Download request was terminated due to application shutdown.
                Log?.Info("BackgroundUpdateHandler: Download canceled");
                return false;
            }
            catch (Exception e)
            {
                Log?.Error($"BackgroundUpdateHandler: Download failed: {e}");
                return false;
            }

            // Try to clear up older downloads
            try
            {
                // Given the version folder, RemoveOldDownloads looks in its parent and deletes
                // sibling folders of the same product, keeping this version's.
                RemoveOldDownloads(GetDestinationFolder(recommendation.Version));
            }
            catch (Exception e)
            {
                Log?.Error($"BackgroundUpdateHandler: Failed to remove old downloads: {e}");
            }

            Log?.Info($"BackgroundUpdateHandler: Finished download...\n\tUrl: {source.AbsoluteUri}\n\tPath: {destinationPath}");
            return true;
        }

        private void CreateDestinationFolder(string path)
        {
            // path is the full file path, so its directory is the version folder.
            var destinationFolder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new Exception("Failed to construct destination directory name.");
            }

            if (!Directory.Exists(destinationFolder))
            {
                Directory.CreateDirectory(destinationFolder);
            }
        }

        private void RemoveOldDownloads(string path)
        {
            // Here path is a version folder, so its parent is the AutoUpdate folder holding every
            // version's download.
            var destinationFolder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new Exception("Failed to construct destination directory name.");
            }

            if (Directory.Exists(destinationFolder))
            {
                // The pattern product@* matches all downloaded versions of this product; the
                // folder just downloaded is excluded by a case-insensitive full-path comparison.
                var oldFolders = Directory.GetDirectories(destinationFolder, _product + "@*").Where(
                    (folder) => !string.Equals(folder, path, StringComparison.InvariantCultureIgnoreCase)
                );

                foreach (var folder in oldFolders)
                {
                    // A folder that cannot be deleted is logged and skipped so the remaining ones
                    // are still tried.
                    try
                    {
                        Directory.Delete(folder, true);
                    }
                    catch (Exception e)
                    {
                        // Directory.Delete will throw an exception if something is still using the files
                        Log?.Warn($"BackgroundUpdateHandler: Failed to remove old downloads, continuing anyway\n\nPath: {folder}\n\tError: {e}");
                    }
                }
            }
        }
    }
}
