/*
 * Connects the auto-update add-in to the host and starts the background update check. OnConnection
 * stores the host application, builds the logger, translator and stats provider, subscribes to
 * notification link clicks and host shutdown, adds a menu item for manual checks and arms a
 * one-shot startup timer; Shutdown releases those in turn. Startup gathers the version, product
 * name, channel and pinned version from registry overrides, host properties and database
 * configuration, then creates and starts a BackgroundUpdateHandler and hooks its events.
 */
using Nordalix.AutoUpdate.Exceptions;
using Nordalix.AutoUpdate.Logging;
using Nordalix.AutoUpdate.ReleaseInfo;
using Nordalix.Translation;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Extensibility;
using Lime;
using Application = Lime.Application;
using Timer = System.Threading.Timer;
namespace Nordalix.AutoUpdate
{
    public partial class Addin
    {
        /// <inheritdoc />
        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            // Any failure is only traced; fields assigned before the failing step keep their
            // values, and later steps, such as arming the startup timer, are skipped.
            try
            {
                _application = (Application)Application;

                // the logger factory needs the application before the first logger is asked for
                LimeLoggerFactory.Application = _application;
                _log = LoggerFactory.Instance.GetLogger(typeof(Addin).FullName);
                _translator = new Translator(_application.Locale);
                _statsProvider = new LimeStatsProvider(_application, _log);

                _notifications = _application.Notifications;
                _notifications.LinkClicked += OnLinkClicked;
                _application.ShutDown += OnShutDown;

                _appVersion = _application.Version;
                _updateChannel = GetChannelForActiveUser();

                _menuItem = _application.AddMenuItem(_translator.GetString("AutoUpdate.CheckForUpdates"));
                _menuItem.Click += CheckForUpdates;

                // A period of Timeout.InfiniteTimeSpan makes the timer fire once, StartupDelay
                // after connection.
                _startupTimer = new Timer(StartupTimerCallback, null, StartupDelay, Timeout.InfiniteTimeSpan);
            }
            catch (Exception e)
            {
                Trace.WriteLine($"LimeAutoUpdate.Addin: OnConnection failed: {e}");
            }
        }

        /// <summary>
        /// Stops the timers and the background update handler and lets go of the host's events.
        /// </summary>
        private void Shutdown()
        {
            // Each field is nulled after release, so a second call to Shutdown only finds nulls
            // and does nothing more.
            _startupTimer?.Dispose();
            _startupTimer = null;
            _nagTimer?.Dispose();
            _nagTimer = null;

            _updateHandler?.Stop();
            _updateHandler = null;

            if (_menuItem != null)
            {
                _menuItem.Click -= CheckForUpdates;
                _menuItem = null;
            }

            if (_notifications != null)
            {
                _notifications.LinkClicked -= OnLinkClicked;
                _notifications = null;
            }

            if (_application != null)
            {
                _application.ShutDown -= OnShutDown;
                _application = null;
            }
        }

        private void Startup(bool checkNow)
        {
            try
            {
                _log?.Info("Starting background update handler...");

                // Registry.GetValue returns null when the key is missing and the default when only
                // the value is missing; a non-string value also becomes null through as, so every
                // such case falls back to the host version. A malformed string makes the Version
                // constructor throw, which ends Startup in the outer catch.
                var version = new Version(
                    Registry.GetValue(SettingsKey, "VersionOverride", _appVersion)
                    as string
                    ?? _appVersion
                );

                // DelayOverride is in milliseconds; a missing or non-integer value gives 180000
                // ms, which is three minutes.
                var delay = Registry.GetValue(SettingsKey, "DelayOverride", 3 * 60 * 1000)
                    as int?
                    ?? 3 * 60 * 1000;

                var productName = "limecrm-desktop";
                var buildLabel = _application?["BuildLabel"] as string;
                if (!string.IsNullOrWhiteSpace(buildLabel))
                {
                    // For example a build label of " Beta" gives the product name
                    // limecrm-desktop-beta.
                    productName = $"{productName}-{buildLabel.ToLowerInvariant().Trim()}";
                }

                var updateChannel = (_application?["UpdateChannel"] as string)?.Trim();
                if (string.IsNullOrWhiteSpace(updateChannel))
                {
                    updateChannel = _application?
                        .Database? .LookupConfiguration("features.desktopUpdateChannel")?
                        .Trim('"', '\'', ' ', '\t');
                }


                // The channel comes first from the host's UpdateChannel, then from the database
                // setting; the words null and default or a blank value fall back to the channel
                // chosen for the active user at connection.
                if (updateChannel == "null"
                    || updateChannel == "default"
                    || string.IsNullOrWhiteSpace(updateChannel)
                )
                {
                    updateChannel = _updateChannel;
                }

                Version maxPinnedVersion = null;
                try
                {
                    var pinnedVersion = _application?
                        .Database?
                        .LookupConfiguration("features.recommendedDesktopVersion")?
                        .Trim('"', '\'', ' ', '\t');

                    // Only a real version string caps the update; latest, null, default or blank
                    // leave maxPinnedVersion null, and an unparsable value is traced and also
                    // leaves it null, so no cap applies.
                    if (!string.IsNullOrWhiteSpace(pinnedVersion)
                        && pinnedVersion != "latest"
                        && pinnedVersion != "null"
                        && pinnedVersion != "default"
                    )
                    {
                        maxPinnedVersion = new Version(pinnedVersion);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"Failed to parse recommended version. "
                        + $"error={e}"
                    );
                }

                var apiUrl = Registry.GetValue(SettingsKey, "ApiUrl", DefaultApiUrl) as string ?? DefaultApiUrl;

                _updateHandler = new BackgroundUpdateHandler(apiUrl, productName, updateChannel, version, TimeSpan.FromMilliseconds(delay), maxPinnedVersion, () => DateTime.UtcNow);
                _updateHandler.UpdateAvailable += new UpdateAvailableHandler
                {
                    productName = productName,
                    version = version,
                    updateChannel = updateChannel,
                    addin = this
                }.OnUpdateAvailable;
                _updateHandler.UpdateRemoved += OnUpdateWithdrawn;
                _updateHandler.Start();
                if (checkNow)
                {
                    _updateHandler.TriggerUpdateCheck();
                }

                Trace.WriteLine($"AutoUpdate looking for updates on channel {updateChannel}. Current {version}, recommended {maxPinnedVersion?.ToString() ?? "latest"}");
            }
            catch (Exception e)
            {
                _log?.Error("Failed to start.", e);
            }
        }
    }
}
