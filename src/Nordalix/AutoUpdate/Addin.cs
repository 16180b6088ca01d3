using Nordalix.AutoUpdate.Exceptions;
using Nordalix.AutoUpdate.Logging;
using Nordalix.AutoUpdate.ReleaseInfo;
using Nordalix.Translation;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Extensibility;
using Lime;
using Application = Lime.Application;
using Timer = System.Threading.Timer;
namespace Nordalix.AutoUpdate
{
    [ComVisible(true)]
    [Guid("440BE80C-4507-4072-B25C-DB0EC73EBB55")]
    [ProgId("LimeAutoUpdate.Addin")]
    public partial class Addin : IDTExtensibility2
    {
        private const string ApiUrl = "https://builds.vendor.example/";
        private const string SettingsKey = @"HKEY_CURRENT_USER\SOFTWARE\Nordalix\Lime\Settings\Custom\AutoUpdate";
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan NagDelay = TimeSpan.FromMinutes(120);

        private Update _updating;

        /**
         * Provides the UI text.
         */
        internal ITranslator _translator;

        private ILogger _log;

        internal Application _application;
        internal Notifications _notifications;

        internal BackgroundUpdateHandler _updateHandler;
        private Timer _startupTimer;
        private Timer _nagTimer;

        private bool _haveUpdate;
        private LimeStatsProvider _statsProvider;
        private string _appVersion;
        private string _updateChannel;

        private void Startup()
        {
            try
            {
                _log?.Info("Starting background update handler...");

                var version = new Version(
                    Registry.GetValue(SettingsKey, "VersionOverride", _appVersion)
                    as string
                    ?? _appVersion
                );

                var delay = Registry.GetValue(SettingsKey, "DelayOverride", 3 * 60 * 1000)
                    as int?
                    ?? 3 * 60 * 1000;

                var productName = "limecrm-desktop";
                var buildLabel = _application?["BuildLabel"] as string;
                if (!string.IsNullOrWhiteSpace(buildLabel))
                {
                    productName = $"{productName}-{buildLabel.ToLowerInvariant().Trim()}";
                }

                var updateChannel = (_application?["UpdateChannel"] as string)?.Trim();
                if (string.IsNullOrWhiteSpace(updateChannel))
                {
                    updateChannel = _application?
                        .Database? .LookupConfiguration("features.desktopUpdateChannel")?
                        .Trim('"', '\'', ' ', '\t');
                }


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

                _updateHandler = new BackgroundUpdateHandler(ApiUrl, productName, updateChannel, version, TimeSpan.FromMilliseconds(delay), maxPinnedVersion);
                _updateHandler.UpdateAvailable += (sender, args) =>
                {
                    _log?.Info("Update Available - handling");

                    _statsProvider?.LogStatEvent("update_downloaded_notification;autoupdate;"
                        + $"product={productName};"
                        + $"installed={version};"
                        + $"version={args.Update.Release.Version};"
                        + $"channel={updateChannel}"
                    );
                    _haveUpdate = true;

                    // Show notifications the first time... and then every once in a while
                    if (_nagTimer == null)
                    {
                        _nagTimer = new Timer(
                            (obj) => ShowNotificationIfPossible(args.Update.Release),
                            null,
                            (long)NagDelay.TotalMilliseconds,
                            Timeout.Infinite
                        );
                        ShowNotificationIfPossible(args.Update.Release);
                    }
                };
                _updateHandler.Start();
                Trace.WriteLine($"AutoUpdate looking for updates on channel {updateChannel}. Current {version}, recommended {maxPinnedVersion?.ToString() ?? "latest"}");
            }
            catch (Exception e)
            {
                _log?.Error("Failed to start.", e);
            }
        }

        /// <summary>
        /// Notifies the user of a new version, as a warning if the installed version is far behind.
        /// </summary>
        private void ShowNotificationIfPossible(ApiLatestVersion info)
        {
            var updateVersion = info.Version.ToString();
            var message = _translator
                .GetString("AutoUpdate.NotificationMessage")
                .Replace("%1", updateVersion);

            var level = NotificationIconEnum.lkNotificationIconInformation;
            var appVersion = new Version(_appVersion);

            // if it has been more than 10 versions..
            if (new Version(appVersion.Major, appVersion.Minor, appVersion.Build + 10) < info.Version)
            {
                level = NotificationIconEnum.lkNotificationIconWarning;
            }

            _notifications.Clear();
            _notifications.Add(level, message);
        }

        private string GetChannelForActiveUser()
        {
            var database = _application?.Database;
            var lowerCasedServer = database?.ActiveServerName?.ToLowerInvariant();

            var defaultUpdateChannel = "mature";
            var serverName = lowerCasedServer;
            if (serverName != null && serverName.EndsWith(".hosted-crm.example"))
            {
                defaultUpdateChannel = "stable";
            }

            var updateChannel = Registry.GetValue(SettingsKey, "Channel", "") as string;

            try
            {
                var coworkerCard = _application.ActiveUser.Record;
                if (coworkerCard != null && coworkerCard.Fields.Exists("updatechannel"))
                {
                    dynamic value = coworkerCard.Value["updatechannel"];
                    if (value != null)
                    {
                        var option = coworkerCard.Fields["updatechannel"]
                            .Options[LDE.FieldOptionsEnum.lkFieldOptionsActive]
                            .Lookup(value, LDE.LookupOptionEnum.lkLookupOptionByValue);

                        if (option != null)
                        {
                            updateChannel = option.Key;

                            if (updateChannel != defaultUpdateChannel)
                            {
                                try
                                {
                                    // Store update registry setting so that it can be used when the user is not logged in
                                    Registry.SetValue(SettingsKey, "Channel", updateChannel);
                                }
                                catch (Exception e)
                                {
                                    Trace.WriteLine($"Failed to store update channel. error={e}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log?.Error("Failed to retrieve updatechannel from coworker card: " + e.Message);
                updateChannel = null;
            }

            if (string.IsNullOrWhiteSpace(updateChannel))
            {
                _log?.Info($"Update channel is '{defaultUpdateChannel}' as no registry or database overrides were found.");
                return defaultUpdateChannel;
            }

            _log?.Info($"Update channel is '{updateChannel}' as defined in the database.");
            return updateChannel;
        }

        private void OnLinkClicked(string url, string id)
        {
            try
            {
                switch (id)
                {
                    case "upgrade":
                        Trace.WriteLine("Upgrade link clicked.");
                        UpgradeLinkClicked();
                        break;
                    case "changelog":
                        Trace.WriteLine("Changelog link clicked, url is " + url);
                        ChangeLogClicked(url);
                        break;
                    case "license":
                        Trace.WriteLine("License link clicked, url is " + url);
                        LicenseClicked(url);
                        break;
                    default:
                        Trace.TraceError("Unsupported link having id {0} and url {1} clicked.", id ?? "<none>", url ?? "<none>");
                        break;
                }
            }
            catch
            {
                // avoid crash because we're in a event callback.
            }
        }

        internal void UpgradeLinkClicked()
        {
            var upgradeConfirmation = MessageBox.Show(
                _translator.GetString("AutoUpdate.ConfirmQuit"),
                "Lime CRM",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
            );

            if (upgradeConfirmation != DialogResult.Yes)
            {
                return;
            }

            _updating = _updateHandler.AvailableUpdate;
            _updating.Restart = true;
            _application.Quit(QuitEnum.lkQuitNoConfirmationPrompt);
        }

        internal void ChangeLogClicked(string url)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo()
            {
                FileName = url,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        internal void LicenseClicked(string url)
        {
            System.Diagnostics.Process.Start(new ProcessStartInfo()
            {
                FileName = url,
                UseShellExecute = true,
                Verb = "open"
            });
        }

        /// <inheritdoc />
        public void OnAddInsUpdate(ref Array custom)
        {
        }

        /// <inheritdoc />
        public void OnBeginShutdown(ref Array custom)
        {
        }

        private void OnShutDown(ref bool Cancel)
        {
            if (!Cancel
                && _updating == null
                && _haveUpdate
                && _application.DisplayAlerts
                && Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length == 1
            )
            {
                var result = MessageBox.Show(
                    _translator.GetString("AutoUpdate.ShutdownNagMessage"),
                    _translator.GetString("AutoUpdate.ShutdownNagCaption"),
                    MessageBoxButtons.YesNo
                );
                if (result == DialogResult.Yes)
                {
                    _log?.Info("Launching Auto Update through shutdown nag messagebox.");
                    _updating = _updateHandler.AvailableUpdate;
                }
                _application.StatsProvider.SendStatEvent(
                    $"AutoUpdate.ShutdownNagMessage;Dismissed={(result == DialogResult.Yes ? 0 : 1)}"
                );
            }
        }

        /// <inheritdoc />
        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            try
            {
                if (_updating != null)
                {
                    UpdateLauncher.LaunchUpdateApp(_updating);
                }

                Shutdown();
            }
            catch (Exception e)
            {
                Trace.WriteLine($"LimeAutoUpdate.Addin: OnDisconnection failed: {e}");
            }
        }

        /// <inheritdoc />
        public void OnStartupComplete(ref Array custom)
        {
        }
    }
}
