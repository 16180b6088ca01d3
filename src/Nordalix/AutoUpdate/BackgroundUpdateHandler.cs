/*
 * Runs a low-priority worker thread that periodically asks the release service for the recommended
 * version. It downloads that setup into a per-version temp folder, verifies its signature and
 * offers it as AvailableUpdate through UpdateAvailable. At consent and again at launch the version
 * is rechecked: a newer recommendation replaces it, and a withdrawn one is deleted and raises
 * UpdateRemoved. Refused or withdrawn versions are remembered for the session. The worker and
 * callers share AvailableUpdate under _sync and the refused set under its own lock.
 */
namespace Nordalix.AutoUpdate
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Security.Cryptography;
	using System.Threading;

	using Nordalix.AutoUpdate.Exceptions;
	using Nordalix.AutoUpdate.Logging;
	using Nordalix.AutoUpdate.ReleaseInfo;
	using Nordalix.LimeMaintenanceService;

	public class BackgroundUpdateHandler
	{
		/// <summary>
		/// Outcome of rechecking an update: Published may be installed, Withdrawn has been deleted,
		/// Unknown means the service could not be asked, and Replaced means a newer version is
		/// fetched instead.
		/// </summary>
		public enum Availability
		{
			Published,
			Withdrawn,
			Unknown,
			Replaced,
		}

		/// <summary>
		/// Channel asked as well by forced checks and used as a backoff when the own channel no
		/// longer publishes a version.
		/// </summary>
		private const string ReleasedChannel = "released";

		private readonly object _sync = new object();
		/// <summary>
		/// Versions refused at launch or withdrawn in this session; the worker skips them and
		/// RecommendedInstead ignores them. The set lives only in memory.
		/// </summary>
		private readonly HashSet<Version> _refusedVersions = new HashSet<Version>();
		private Update _availableUpdate;

		public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;
		public event EventHandler<UpdateAvailableEventArgs> UpdateRemoved;

		private static readonly ILogger Log =
			LoggerFactory.Instance.GetLogger(typeof(BackgroundUpdateHandler).FullName);

		private readonly string _apiUrl;
		private readonly string _product;

		private readonly string _channel;
		private readonly Version _currentVersion;
		private readonly Version _maxVersion;
		private readonly Func<DateTime> _utcNow;
		private CancellationTokenSource _cancellationSource;
		private readonly TimeSpan _downloadDelayWhenStarted;

		private Thread _backgroundThread;
		/// <summary>
		/// _forceUpdateCheck wakes the worker for a check that also asks the released channel, and
		/// _checkNow wakes it for an ordinary check. Both are manual-reset and cleared at the top
		/// of each pass, so several signals during one pass lead to just one more pass.
		/// </summary>
		private EventWaitHandle _forceUpdateCheck = new EventWaitHandle(false, EventResetMode.ManualReset);
		private EventWaitHandle _checkNow = new EventWaitHandle(false, EventResetMode.ManualReset);
		/// <summary>
		/// Last version the service confirmed as published; ConfirmLaunch skips its second query
		/// for it, and it is cleared on replacement or withdrawal.
		/// </summary>
		private Version _confirmedVersion;

		/// <summary>
		/// Timeout for the recommendation query made while the user waits at consent; background
		/// checks pass no timeout.
		/// </summary>
		private static readonly TimeSpan ConsentQueryTimeout = TimeSpan.FromSeconds(10);

		public BackgroundUpdateHandler(
			string apiUrl,
			string product,
			string channel,
			Version currentVersion,
			TimeSpan delayDownload,
			Version maxVersion,
			Func<DateTime> utcNow)
		{
			if (apiUrl == null)
			{
				throw new ArgumentNullException("apiUrl");
			}

			if (product == null)
			{
				throw new ArgumentNullException("product");
			}

			_utcNow = utcNow ?? throw new ArgumentNullException("utcNow");
			_downloadDelayWhenStarted = delayDownload;
			// Trailing slashes are trimmed because DownloadUpdate appends the release path
			// straight to this URL.
			_apiUrl = apiUrl.TrimEnd('/');
			// A null channel becomes stable, which also selects the 24-hour check interval.
			_channel = channel ?? "stable";
			_currentVersion = currentVersion;
			_maxVersion = maxVersion;
			_product = product;

			_cancellationSource = new CancellationTokenSource();

			Log?.Info("BackgroundUpdateHandler: Initiating...\n\tUrl: {0}\n\tProduct:{1}\n\tChannel: {2}\n\tVersion: {3}\n\tDownloadDelay: {4} s",
				_apiUrl, _product, _channel, _currentVersion, _downloadDelayWhenStarted.TotalSeconds);
		}

		public Update AvailableUpdate
		{
			get
			{
				lock (_sync)
				{
					return _availableUpdate;
				}
			}

			private set
			{
				lock (_sync)
				{
					_availableUpdate = value;
				}
			}
		}

		protected void OnUpdateAvailable()
		{
			UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs(AvailableUpdate));
		}

		/// <summary>
		/// Throws if a worker already runs; a source cancelled by an earlier Stop is replaced,
		/// otherwise the new thread would leave its loop after the first pass.
		/// </summary>
		public void Start()
		{
			if (_backgroundThread != null)
			{
				throw new InvalidOperationException("Already started.");
			}

			if (_cancellationSource.IsCancellationRequested)
			{
				_cancellationSource = new CancellationTokenSource();
			}

			_backgroundThread = new Thread(BackgroundThreadStart)
			{
				Name = "Lime AutoUpdate",
				IsBackground = true,
				Priority = ThreadPriority.Lowest
			};

			_backgroundThread.Start();
		}

		/// <summary>
		/// Cancels, waits up to five seconds for the worker, then aborts it; errors are logged, and
		/// the thread reference is cleared in every case so Start can run again.
		/// </summary>
		public void Stop()
		{
			if (_backgroundThread == null)
			{
				return;
			}

			try
			{
				_cancellationSource?.Cancel();

				// join/abort
				const int maxWaitMs = 5000;
				if (_backgroundThread.IsAlive && !_backgroundThread.Join(TimeSpan.FromMilliseconds(maxWaitMs)))
				{
					Log?.Warn("BackgroundUpdateHandler: Aborting worker thread.");
					_backgroundThread.Abort();
				}
			}
			catch (Exception e)
			{
				Log?.Error("BackgroundUpdateHandler: Exception during Stop, ignoring: " + e.Message + "\r\n" + e.StackTrace);
			}
			finally
			{
				_backgroundThread = null;
			}
		}

		/// <summary>
		/// Asks the own channel first; with includeReleased it also asks the released channel and
		/// keeps the higher version. A failure on the own channel propagates, while a failure on
		/// the released channel is only logged.
		/// </summary>
		private ApiLatestVersion GetRecommendedUpdate(bool includeReleased, TimeSpan? timeout = null)
		{
			var api = new Api(_apiUrl, timeout);
			var primary = api.GetRecommendedUpdate(
				_channel,
				_product,
				_currentVersion,
				_maxVersion);

			if (!includeReleased || string.Equals(_channel, ReleasedChannel, StringComparison.OrdinalIgnoreCase))
			{
				return primary;
			}

			ApiLatestVersion released = null;
			try
			{
				released = api.GetRecommendedUpdate(
					ReleasedChannel,
					_product,
					_currentVersion,
					_maxVersion);
			}
			catch (Exception e)
			{
				Log?.Warn("BackgroundUpdateHandler: released-channel check failed, using own channel only. " +
					$"error={e}");
			}

			return PickHigher(primary, released);
		}

		/// <summary>
		/// A null result or one without a version loses, and on equal versions the first argument
		/// wins. Example: a 11.1 and b 11.2 give b; both at 11.2 give a.
		/// </summary>
		internal static ApiLatestVersion PickHigher(ApiLatestVersion a, ApiLatestVersion b)
		{
			if (a?.Version == null)
			{
				return b;
			}

			if (b?.Version == null)
			{
				return a;
			}

			return b.Version > a.Version ? b : a;
		}

		/// <summary>
		/// last check before the user is asked for consent:
		/// a newer version supersedes		-> the newer is downloaded instead
		/// the version is withdrawn		-> the download is removed
		/// </summary>
		public bool ConfirmAtConsent(Update update, Action<Availability, Version> refused)
		{
			// A newer recommendation beats the downloaded one: the confirmation is dropped and the
			// worker is woken, with a forced check when the download came from one, so the
			// released channel is asked again.
			var replacement = RecommendedInstead(update);
			if (replacement != null)
			{
				Log?.Info("BackgroundUpdateHandler: Version {0} is recommended now instead of {1}, downloading it.",
					replacement,
					update.Release.Version);
				_confirmedVersion = null;
				if (update.IncludeReleased)
				{
					TriggerUpdateCheck();
				}
				else
				{
					_checkNow.Set();
				}

				refused?.Invoke(Availability.Replaced, replacement);
				return false;
			}

			// Otherwise the version must still be published; on Withdrawn, Query has already
			// deleted the download.
			var availability = Query(update);
			if (availability == Availability.Published)
			{
				return true;
			}

			refused?.Invoke(availability, null);
			return false;
		}

		private Version RecommendedInstead(Update update)
		{
			// Yields a version only when it differs from the downloaded one and wasn't refused; a
			// failed query yields null, so consent falls back to the publication check alone.
			ApiLatestVersion recommendation;
			try
			{
				recommendation = GetRecommendedUpdate(
					update.IncludeReleased,
					ConsentQueryTimeout);
			}
			catch (Exception e)
			{
				Log?.Warn("BackgroundUpdateHandler: Could not ask for the recommended version at consent, " +
					$"checking the downloaded version {update.Release.Version} only. error={e}");
				return null;
			}

			if (recommendation?.Version == null ||
				recommendation.Version == update.Release.Version ||
				IsRefused(recommendation.Version))
			{
				return null;
			}

			return recommendation.Version;
		}

		/// <summary>
		/// last minute checks before the new version is launched:
		/// server recommendation		-> pinned, channel membership		-> backoff channels
		/// </summary>
		/// <param name="update">the update that is about to be launched</param>
		/// <returns>true if the version is still wanted, false if it has been refused, withdrawn or could not be confirmed</returns>
		public bool ConfirmLaunch(Update update)
		{
			// The signature is checked on every call, even for an already confirmed version; a
			// failing setup is refused for the rest of the session.
			if (!SignedRecently(update.Path, out var reason))
			{
				Log?.Warn(
					"BackgroundUpdateHandler: Not launching version {0}: {1}. {2} Path: {3}",
					update.Release.Version,
					reason,
					RefusedSetupNote,
					update.Path);
				Refuse(update);
				return false;
			}

			// A version confirmed at consent skips the second service query.
			if (Equals(_confirmedVersion, update.Release.Version))
			{
				return true;
			}

			return Query(update) == Availability.Published;
		}

		private Availability Query(Update update)
		{
			var version = update.Release.Version;
			var api = new Api(_apiUrl);
			// Channels are asked in turn: the own one, then released, unless the own one already
			// is released.
			var backoffChannels = string.Equals(_channel, ReleasedChannel, StringComparison.OrdinalIgnoreCase)
				? new[] { _channel }
				: new[] { _channel, ReleasedChannel };

			try
			{
				// A version found outside the channel list is accepted only while the service
				// still holds it for this channel; otherwise no channel is tried and it counts as
				// withdrawn.
				if (update.Release.FoundOutsideList)
				{
					if (api.StillHeld(_channel, _product, _currentVersion, version))
					{
						Log?.Info(
							"BackgroundUpdateHandler: Pinned version {0} is still held by the release service, installing.",
							version);
						_confirmedVersion = version;
						return Availability.Published;
					}

					backoffChannels = new string[0];
				}

				foreach (var channel in backoffChannels)
				{
					if (api.StillPublished(channel, _product, _currentVersion, version))
					{
						Log?.Info(
							"BackgroundUpdateHandler: Version {0} is still published in channel {1}, installing.",
							version,
							channel);
						_confirmedVersion = version;
						return Availability.Published;
					}
				}
			}
			catch (Exception e)
			{
				// A service failure leaves the download in place and reports Unknown, so the
				// version can be offered again later.
				Log?.Warn(
					"BackgroundUpdateHandler: Could not confirm that version {0} is still published, " +
					"not installing it now. error={1}",
					version,
					e);
				return Availability.Unknown;
			}

			Log?.Warn(
				"BackgroundUpdateHandler: Version {0} is withdrawn, removing it. Path: {1}",
				version,
				update.Path);
			// No channel published it, so it is remembered as refused, its folder is deleted and
			// UpdateRemoved is raised if it was the current offer.
			_confirmedVersion = null;
			ForgetUpdate(update);
			return Availability.Withdrawn;
		}

		private static string RefusedSetupNote =>
			string.Format(
				"The maintenance service runs a downloaded setup only when its trusted timestamp is at most {0} days old, so it is not offered again in this session.",
				SignatureInfo.RecentWindow.TotalDays);

		/// <summary>
		/// Only three exception types from reading the signature count as a refusal, and others
		/// propagate. A trusted signature is then checked for age against the clock passed to the
		/// constructor.
		/// </summary>
		private bool SignedRecently(string path, out string reason)
		{
			SignatureInfo signature;
			try
			{
				signature = SignatureInfo.Read(path);
			}
			catch (Exception e) when (e is InvalidOperationException || e is CryptographicException || e is ArgumentException)
			{
				reason = "the signature could not be read (" + e.Message + ")";
				return false;
			}

			if (!signature.Trusted)
			{
				reason = $"the signature is not trusted (WinVerifyTrust 0x{signature.TrustResult:X8})";
				return false;
			}

			return signature.SignedRecently(_utcNow(), out reason);
		}

		/// <summary>
		/// the setup is no longer offered (refused at launch or withdrawn)
		/// </summary>
		private void Refuse(Update update)
		{
			// Removes the update from offer only if it is still the same object, so an offer set
			// meanwhile stays; no event is raised and the file is kept.
			Remember(update.Release.Version);
			lock (_sync)
			{
				if (ReferenceEquals(_availableUpdate, update))
				{
					_availableUpdate = null;
				}
			}
		}

		private void Remember(Version version)
		{
			lock (_refusedVersions)
			{
				_refusedVersions.Add(version);
			}
		}

		private bool IsRefused(Version version)
		{
			lock (_refusedVersions)
			{
				return _refusedVersions.Contains(version);
			}
		}

		/// <summary>
		/// Like Refuse, but it also deletes the version's folder and, outside the lock, raises
		/// UpdateRemoved only when this update was the current offer.
		/// </summary>
		private void ForgetUpdate(Update update)
		{
			var version = update.Release.Version;
			Remember(version);

			bool wasOffered;
			lock (_sync)
			{
				wasOffered = ReferenceEquals(_availableUpdate, update);
				if (wasOffered)
				{
					_availableUpdate = null;
				}
			}

			try
			{
				var folder = GetDestinationFolder(update.Release.Version);
				if (Directory.Exists(folder))
				{
					Directory.Delete(folder, true);
				}
			}
			catch (Exception e)
			{
				Log?.Error(
					"BackgroundUpdateHandler: Failed to delete the download of a withdrawn update. Path: {0} error={1}",
					update.Path,
					e);
			}

			if (wasOffered)
			{
				UpdateRemoved?.Invoke(this, new UpdateAvailableEventArgs(update));
			}
		}

		private string GetDestinationFolder(Version version)
		{
			return Path.Combine(
				Path.GetTempPath(),
				"Lime",
				"AutoUpdate",
				string.Format(CultureInfo.InvariantCulture, "{0}@{1}", _product, version));
		}

		private string GetDestinationPath(Version version)
		{
			return Path.Combine(GetDestinationFolder(version), "setup-bootstrapper.exe");
		}

		public void TriggerUpdateCheck()
		{
			_forceUpdateCheck.Set();
		}

		private void BackgroundThreadStart(object parameter)
		{
			// Index 0 is cancellation, so WaitAny returning 0 ends the loop, while either check
			// signal at index 1 or 2 starts another pass early.
			WaitHandle[] handles =
			{
				_cancellationSource.Token.WaitHandle,
				_forceUpdateCheck,
				_checkNow,
			};

			// setups and download folders of versions that are installed by now (f.ex. after
			// an update has been launched) will never be used again
			try
			{
				RemoveInstalledDownloads();
			}
			catch (Exception e)
			{
				Log?.Warn(
					"BackgroundUpdateHandler: Failed to remove downloads of installed versions, continuing anyway. error={0}",
					e);
			}

			// Seeded from a new GUID, so clients started at the same moment don't draw the same
			// jitter.
			var random = new Random(Guid.NewGuid().GetHashCode());
			var failedCheckCount = 0;
			TimeSpan nextCheckDelay;
			do
			{
				// The forced flag is read before both signals are reset; a signal that arrives
				// during this pass stays set and triggers one more pass.
				var forced = _forceUpdateCheck.WaitOne(0);
				_forceUpdateCheck.Reset();
				_checkNow.Reset();
				ApiLatestVersion recommendation = null;
				var checkSucceeded = false;

				try
				{
					recommendation = GetRecommendedUpdate(forced);
					checkSucceeded = true;

					// stable channel: check once a day, other channels: check every four hours
					// add jitter, so that all clients do not check at the same time
					nextCheckDelay = TimeSpan.FromHours(_channel == "stable" ? 24 : 4);
					// Example: stable waits 24 h plus -30 to 29 minutes, so between 23 h 30 min
					// and 24 h 29 min; other channels wait around 4 h.
					nextCheckDelay += TimeSpan.FromMinutes(random.Next(-30, 30));

					failedCheckCount = 0;
				}
				catch (Exception e)
				{
					failedCheckCount++;
					Log?.Error("BackgroundUpdateHandler: Failed to check for recommended update. error={0}", e);

					// back off: wait longer and longer to avoid hammering the server
					nextCheckDelay = TimeSpan.FromMinutes(15 * failedCheckCount * failedCheckCount);
					nextCheckDelay += TimeSpan.FromMinutes(random.Next(0, 15));
				}

				// the recommendation may have changed since the prerelease was downloaded,
				// f.ex. the final version of the release has been published
				if (checkSucceeded && recommendation == null)
				{
					var outdated = AvailableUpdate;
					// A download offered through the released channel is dropped only by a forced
					// check, because an ordinary check never asks that channel.
					if (outdated != null && (forced || !outdated.IncludeReleased))
					{
						Log?.Info(
							"BackgroundUpdateHandler: Version {0} is no longer recommended, removing it. Path: {1}",
							outdated.Release.Version,
							outdated.Path);
						ForgetUpdate(outdated);
					}
				}

				if (checkSucceeded)
				{
					try
					{
						// Keeps only the folders of the recommended and the offered versions; with
						// no recommendation only the offered one survives.
						RemoveDownloadsExcept(
							recommendation?.Version,
							AvailableUpdate?.Release?.Version);
					}
					catch (Exception e)
					{
						Log?.Warn(
							"BackgroundUpdateHandler: Failed to remove downloads that are no longer recommended, continuing anyway. error={0}",
							e);
					}
				}

				if (recommendation != null && IsRefused(recommendation.Version))
				{
					Log?.Info(
						"BackgroundUpdateHandler: Version {0} was refused or withdrawn earlier in this session, skipping it.",
						recommendation.Version);
					recommendation = null;
				}

				if (recommendation != null)
				{
					if (DownloadUpdate(recommendation, handles, forced))
					{
						failedCheckCount = 0;
					}
				}
				else if (forced && checkSucceeded)
				{
					// A forced check with nothing to offer clears the offer and raises
					// UpdateAvailable with a null update, which the add-in reports as no update
					// available.
					AvailableUpdate = null;
					OnUpdateAvailable();
				}

				Log?.Debug("BackgroundUpdateHandler: Waiting for {0} hours.", nextCheckDelay.TotalHours);
			}
			// Cancellation, by token or by handle 0 ending the wait, stops the thread; a timeout
			// or either check signal runs another pass.
			while (!_cancellationSource.IsCancellationRequested &&
				WaitHandle.WaitAny(handles, nextCheckDelay) != 0);

			Log?.Info("BackgroundUpdateHandler: Worker thread exited cleanly.");
		}

		private bool DownloadUpdate(ApiLatestVersion recommendation, WaitHandle[] handles, bool includeReleased)
		{
			// Returns true when the version is already on offer or has been downloaded and
			// verified; it returns false on cancellation, failure or refusal, or when another
			// offer replaced it meanwhile.
			var source = new Uri(_apiUrl + recommendation.Path);
			var destination = GetDestinationPath(recommendation.Version);

			// if this version is already downloaded and on offer, do not start another
			// download in the background
			var offered = AvailableUpdate;
			if (offered != null &&
				offered.ReadyForInstall &&
				offered.Release.Version == recommendation.Version &&
				File.Exists(offered.Path))
			{
				Log?.Info(
					"BackgroundUpdateHandler: Version {0} is already downloaded. Path: {1}",
					recommendation.Version,
					offered.Path);

				if (includeReleased)
				{
					// the version that was downloaded for the stable channel is also
					// published as a release candidate, clicking on that means consent
					// to the release candidate as well
					offered.IncludeReleased = true;
					OnUpdateAvailable();
				}

				return true;
			}

			// A setup left from an earlier run skips the start delay and the early 'downloading'
			// event.
			var previouslyDownloaded = File.Exists(destination);
			var delay = previouslyDownloaded
				? TimeSpan.Zero
				: _downloadDelayWhenStarted;

			Log?.Info("BackgroundUpdateHandler: Preparing download...\n\tUrl: {0}\n\tPath: {1}\n\tDownloaded earlier: {2}\n\tDelay: {3} s",
				source.AbsoluteUri, destination, previouslyDownloaded, delay.TotalSeconds);

			// Any handle ends the delay early, but only cancellation at index 0 aborts; a check
			// signal starts the download at once.
			if (_cancellationSource.IsCancellationRequested ||
				(delay.TotalSeconds > 0 &&
					WaitHandle.WaitAny(handles, delay) == 0))
			{
				return false;
			}

			Update offering = null;
			try
			{
				// create the destination folder
				CreateDestinationFolder(destination);

				// offer the new update
				offering = new Update
				{
					Path = destination,
					Release = recommendation,
					ReadyForInstall = false,
					IncludeReleased = includeReleased,
				};
				// Offered as not ready first, so the add-in can show a downloading notice; the
				// earlier offer stays in 'offered' for RestoreAfterFailedDownload.
				AvailableUpdate = offering;

				if (!previouslyDownloaded)
				{
					OnUpdateAvailable();
				}

				// download the setup
				IDownload downloader = source.IsUnc
					? new UncDownload()
					: new HttpDownload();
				// An HTTP download takes any existing file as complete, while a UNC copy resumes
				// by file size.
				downloader.Download(source.ToString(), destination, _cancellationSource.Token);

				// A withdrawal or a different offer set during the download wins, and this one is
				// left unannounced.
				if (!ReferenceEquals(AvailableUpdate, offering))
				{
					Log?.Info(
						"BackgroundUpdateHandler: Version {0} is no longer the available update, not offering it. Path: {1}",
						recommendation.Version,
						destination);
					return false;
				}

				// A setup that fails the signature check is refused for the session, and the
				// earlier ready setup, if there is one, is offered again.
				if (!SignedRecently(destination, out var reason))
				{
					Log?.Warn(
						"BackgroundUpdateHandler: Not offering version {0}: {1}. {2} Path: {3}",
						recommendation.Version,
						reason,
						RefusedSetupNote,
						destination);
					Refuse(offering);
					RestoreAfterFailedDownload(offering, offered);
					return false;
				}

				// all done, update is ready for installation
				offering.ReadyForInstall = true;
				OnUpdateAvailable();
			}
			catch (OperationCanceledException)
			{
				Log?.Info("BackgroundUpdateHandler: Download canceled");
				return false;
			}
			catch (WebException e) when (e.Status == WebExceptionStatus.RequestCanceled)
			{
				Log?.Info("BackgroundUpdateHandler: Download canceled");
				return false;
			}
			catch (Exception e)
			{
				Log?.Error($"BackgroundUpdateHandler: Download failed: {e}");
				// Other failures give the earlier ready setup back to the user, or withdraw the
				// offer.
				RestoreAfterFailedDownload(offering, offered);
				return false;
			}

			// remove old downloads
			try
			{
				// Deletes every other folder of this product, including one offered earlier.
				RemoveOldDownloads(GetDestinationFolder(recommendation.Version));
			}
			catch (Exception e)
			{
				Log?.Error($"BackgroundUpdateHandler: Failed to remove old downloads: {e}");
			}

			Log?.Info("BackgroundUpdateHandler: Finished download...\n\tUrl: " + source.AbsoluteUri + "\n\tPath: " + destination);
			return true;
		}

		/// <summary>
		/// A newer download that aborts never takes away a setup that has already been
		/// downloaded earlier in the session.
		/// </summary>
		private void RestoreAfterFailedDownload(Update failed, Update previous)
		{
			if (failed == null)
			{
				return;
			}

			// The earlier offer returns only if it was ready, its file still exists and it was not
			// refused.
			var fallback = previous != null &&
				previous.ReadyForInstall &&
				File.Exists(previous.Path) &&
				!IsRefused(previous.Release.Version)
				? previous
				: null;

			lock (_sync)
			{
				if (_availableUpdate != null && !ReferenceEquals(_availableUpdate, failed))
				{
					// the failed download was not offered at all, nothing to restore
					return;
				}

				_availableUpdate = fallback;
			}

			if (fallback != null)
			{
				Log?.Info(
					"BackgroundUpdateHandler: Offering the downloaded version {0} again. Path: {1}",
					fallback.Release.Version,
					fallback.Path);
				OnUpdateAvailable();
			}
			else
			{
				// With nothing to fall back to, UpdateRemoved is raised for the failed offer.
				UpdateRemoved?.Invoke(this, new UpdateAvailableEventArgs(failed));
			}
		}

		private void CreateDestinationFolder(string path)
		{
			// The setup's folder is created; nothing is done when it already exists.
			var destination = Path.GetDirectoryName(path);
			if (string.IsNullOrWhiteSpace(destination))
			{
				throw new Exception("Failed to construct destination directory name.");
			}

			if (!Directory.Exists(destination))
			{
				Directory.CreateDirectory(destination);
			}
		}

		/// <summary>
		/// Versions that are not newer than the current Lime version.
		/// </summary>
		private void RemoveInstalledDownloads()
		{
			RemoveDownloads(version => version <= _currentVersion, "installed");
		}

		private void RemoveDownloadsExcept(Version recommended, Version offered)
		{
			RemoveDownloads(
				version => !Equals(version, recommended) && !Equals(version, offered),
				"no longer recommended");
		}

		private void RemoveDownloads(Func<Version, bool> remove, string reason)
		{
			// Parent of the version folders; _currentVersion only serves to build a path here.
			var destination = Path.GetDirectoryName(GetDestinationFolder(_currentVersion));
			if (string.IsNullOrWhiteSpace(destination) || !Directory.Exists(destination))
			{
				return;
			}

			var prefix = string.Format(CultureInfo.InvariantCulture, "{0}@", _product);
			foreach (var folder in Directory.GetDirectories(destination, prefix + "*"))
			{
				// Folders whose suffix does not parse as a version are left alone.
				if (!Version.TryParse(Path.GetFileName(folder).Substring(prefix.Length), out var version))
				{
					continue;
				}

				if (!remove(version))
				{
					continue;
				}

				try
				{
					Directory.Delete(folder, true);
					Log?.Info("BackgroundUpdateHandler: Removed the download of version {0} ({1}). Path: {2}",
						version,
						reason,
						folder);
				}
				catch (Exception e)
				{
					Log?.Warn("BackgroundUpdateHandler: Failed to remove the download of version {0} ({1}), continuing anyway. Path: {2} error={3}",
						version,
						reason,
						folder,
						e);
				}
			}
		}

		private void RemoveOldDownloads(string path)
		{
			// remove old prefixes, ignore the current one for now
			var destination = Path.GetDirectoryName(path);
			if (string.IsNullOrWhiteSpace(destination))
			{
				throw new Exception("Failed to construct destination directory name.");
			}

			if (Directory.Exists(destination))
			{
				// The pattern matches every folder of this product, and the case-insensitive
				// comparison spares only the given one.
				foreach (var folder in Directory.GetDirectories(destination, _product + "@*")
					.Where(folder => !string.Equals(folder, path, StringComparison.InvariantCultureIgnoreCase)))
				{
					try
					{
						Directory.Delete(folder, true);
					}
					catch (Exception e)
					{
						Log?.Warn($"BackgroundUpdateHandler: Failed to remove old downloads, continuing anyway\n\nPath: {folder}\n\tError: {e}");
					}
				}
			}
		}
	}
}
