/*
 * Runs the update add-in inside the host application. It reacts to the background handler's events
 * by posting or removing its own notification and scheduling a single reminder. It routes
 * notification link clicks and asks for consent before an update may be installed. An install
 * starts either from the upgrade link, which quits the host, or from the shutdown prompt. Either
 * way the chosen update is stored in _updating and is launched only in OnDisconnection, after the
 * handler confirms it once more. The text of the posted notification is kept so that removal
 * touches only that entry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using Extensibility;
using System.Diagnostics;
using Microsoft.Win32;
using Lime;
using Nordalix.AutoUpdate.ReleaseInfo;
using Nordalix.AutoUpdate.Logging;
using Nordalix.Translation;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading;
namespace Nordalix.AutoUpdate
{
    [ComVisible ( true ), Guid ( "440BE80C-4507-4072-B25C-DB0EC73EBB55" ), ProgId ( "LimeAutoUpdate.Addin" )]
    public partial class Addin : IDTExtensibility2
    {
        /// <summary>
        /// The base URL of the builds service.
        /// </summary>
        private const string DefaultApiUrl = "https://builds.example/";
        /// <summary>
        /// Registry key read for the Channel override; a non-blank value here wins over both the
        /// coworker record and the server-based default.
        /// </summary>
        private const string SettingsKey = @"HKEY_CURRENT_USER\SOFTWARE\Nordalix\Lime\Settings\Custom\AutoUpdate";
        /// <summary>
        /// Message box flags and the Yes result; ShowMessageBox masks the type with MB_ICONMASK to
        /// test for the question icon, and callers compare its result with IDYES.
        /// </summary>
        private const int MB_YESNO = 4;
        private const int MB_ICONMASK = 240;
        private const int MB_ICONQUESTION = 32;
        private const int IDYES = 6;
        /// <summary>
        /// Update the user agreed to install; while it is non-null, OnDisconnection tries to launch
        /// it.
        /// </summary>
        private Update _updating;
        internal Lime.Application _application;
        internal ITranslator _translator;
        private ILogger _log;

        internal Notifications _notifications;
		internal MenuItem _menuItem;
        internal BackgroundUpdateHandler _updateHandler;
        private static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Delay before the one reminder notification; the nag timer is created with an infinite
        /// period, so it fires once.
        /// </summary>
        private static readonly TimeSpan NagDelay = TimeSpan.FromMinutes(120);
        private Timer _startupTimer;
        private Timer _nagTimer;
        /// <summary>
        /// Set when a downloaded update is announced and cleared when it is withdrawn; OnShutDown
        /// offers installation only while it is true.
        /// </summary>
        private bool _haveUpdate;
        private LimeStatsProvider _statsProvider;
        private string _appVersion;
        private string _updateChannel;

		/// <summary>
		/// Posts the translated notice with %1 replaced by the offered version and %2 by the
		/// running one, using a warning icon when the offer is far ahead of the running build.
		/// </summary>
		private void ShowNotificationIfPossible(ApiLatestVersion info)
        {
            var infoVersion = info.Version.ToString();
            var message = _translator?.GetString("AutoUpdate.NotificationMessage").Replace("%1", infoVersion).Replace("%2", _appVersion);
            var icon = NotificationIconEnum.lkNotificationIconInformation;
            // Example: running 11.2.500 compares 11.2.510 with the offer, so 11.2.511 or 11.3.0
            // gets the warning icon, while 11.2.510 and below keep the information icon.
            if (new Version (new Version (_appVersion).Major, new Version (_appVersion).Minor, new Version (_appVersion).Build + 10) < info.Version)
            {
                icon = NotificationIconEnum.lkNotificationIconWarning;
			}
            AddOwnNotification(icon, message);
		}

        /// <summary>
        /// Text of the notification added on this add-in's behalf, if it is
        /// still there. Used to only ever remove our own notification, never
        /// changelog or other notifications that may be in the collection.
        /// </summary>
        private string _ownNotificationText;

        /// <summary>
        /// Removes any earlier notice from this add-in before adding, so it has at most one
        /// notification published and the stored text matches it.
        /// </summary>
        private void AddOwnNotification(NotificationIconEnum icon, string text)
        {
            RemoveOwnNotification();
            _ownNotificationText = text;
            _notifications?.Add(icon, text);
        }

        private void RemoveOwnNotification()
        {
            try
            {
                if (_notifications == null || _ownNotificationText == null || _notifications.Count == 0)
                    return;
                // Only the first item is examined, and it is removed only when its text still
                // equals what this add-in posted; anything else in the collection is left alone.
                var published = _notifications.Item(1);
                if (published != null && published.Text == _ownNotificationText)
                    _notifications.Remove(published);
            }
            catch (Exception ex)
            {
                _log?.Warn($"Failed to remove the update notification. error={ex}");
            }
            finally
            {
                // Cleared in every case, even after a failure, so a later call never tries to
                // remove a stale text.
                _ownNotificationText = null;
            }
        }

        /// <summary>
        /// Works out which channel this machine gets its updates from: the
        /// <c>Channel</c> value under <see cref="SettingsKey"/> in the
        /// registry, failing that the <c>updatechannel</c> option on the
        /// active coworker's record, and failing both a channel that follows
        /// the active server name.
        /// </summary>
        private string GetChannelForActiveUser()
        {
            var serverName = _application?.Database?.ActiveServerName?.ToLowerInvariant() ?? "";
            string serverChannel;
            if (serverName.IndexOf('.') < 0 || serverName == "127.0.0.1")
                serverChannel = "rc";
            else if (serverName.EndsWith(".cloud-crm.example"))
                serverChannel = "stable";
            else
                serverChannel = "mature";

            // GetValue returns the default "" when the value is missing and null when the key is
            // missing; both count as no override.
            var overridden = Registry.GetValue(SettingsKey, "Channel", "") as string;
            if (string.IsNullOrWhiteSpace (overridden))
            {
                try
                {
                    // Any failure in the record lookup, including a missing application or active
                    // user, is caught below and treated as no override.
                    var record = _application.ActiveUser.Record;
                    if (record != null && record.Fields.Exists("updatechannel"))
                    {
                        dynamic current = record.get_Value("updatechannel");
                        if (current != null)
                        {
                            // The stored value is looked up among the field's active options by
                            // value, and the option's key becomes the channel name; a value with
                            // no matching active option gives no override.
                            LDE.Option option = (LDE.Option)((LDE.IField)record["updatechannel"])[LDE.FieldOptionsEnum.lkFieldOptionsActive].Lookup(current, LDE.LookupOptionEnum.lkLookupOptionByValue);
                            if (option != null)
                                overridden = option.Key;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failing to read the option must not stop the add-in
                    // from working.
                    _log?.Error("Failed to retrieve updatechannel from coworker card: " + ex.Message);
                    overridden = null;
                }
            }

            if (string.IsNullOrWhiteSpace(overridden))
            {
                _log?.Info($"Update channel is '{serverChannel}' as no registry or database overrides were found.");
                return serverChannel;
            }
            _log?.Info($"Update channel is '{overridden}' as defined in the database.");
            return overridden;
        }

        /// <summary>
        /// Dispatches a notification link by its id; exceptions from the handlers, such as a failed
        /// process start, are logged and not passed back to the host.
        /// </summary>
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
                        Trace.WriteLine($"Link not handled by this add-in: id {id ?? "<none>"}, url {url ?? "<none>"}.");
                        break;
                }
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to handle the link {0}.", id, ex);
            }
        }

        /// <summary>
        /// Returns 0 when there is no host application. Because 0 never equals IDYES, every caller
        /// treats that as a No.
        /// </summary>
        private int ShowMessageBox(string text, string caption, int type)
        {
            var message = text ?? string.Empty;
            if (_application == null)
            {
                Trace.WriteLine("No Lime application object available, message not shown: " + message);
                return 0;
            }
            // Example: caption 'Update', text 'Done.' and an information type show 'Update', a
            // blank line and 'Done.'; a question box or text ending in '?' is shown as given.
            if ((type & MB_ICONMASK) != MB_ICONQUESTION && !message.EndsWith("?") && !string.IsNullOrEmpty(caption))
                message = caption + "\r\n\r\n" + message;
            return _application.MessageBox(message, type, "", "", "", "", "");
        }

        /// <summary>
        /// Checks that an update may be installed, telling the user why not
        /// when it may not.
        /// </summary>
        private bool ConsentToInstall(Update update)
        {
            // A missing or not yet downloaded update is reported as withdrawn without asking the
            // service; otherwise the handler rechecks the recommendation and publication and calls
            // ShowUpdateRefused itself when it declines.
            if (update == null || !update.ReadyForInstall)
            {
                ShowUpdateRefused(BackgroundUpdateHandler.Availability.Withdrawn, null);
                return false;
            }
            return _updateHandler.ConfirmAtConsent(update, ShowUpdateRefused);
        }

        private void ShowUpdateRefused(BackgroundUpdateHandler.Availability availability, Version recommended)
        {
            string key;
            string fallback;
            switch (availability)
            {
                case BackgroundUpdateHandler.Availability.Withdrawn:
                    key = "AutoUpdate.UpdateWithdrawn";
                    fallback = "This update is no longer available.";
                    break;
                case BackgroundUpdateHandler.Availability.Replaced:
                    key = "AutoUpdate.UpdateReplaced";
                    fallback = "Version %1 replaces this update. Lime CRM downloads it and tells you when it is ready to install.";
                    break;
                default:
                    key = "AutoUpdate.UpdateNotConfirmed";
                    fallback = "The update could not be confirmed with the update server. It will be offered again later.";
                    break;
            }
            var text = _translator?.GetString(key);
            // A result equal to the key is treated like a missing translation and replaced by the
            // built-in English text.
            if (string.IsNullOrEmpty(text) || text == key)
                text = fallback;
            // Only the Replaced case passes a version; for the other cases %1 becomes an empty
            // string.
            _application?.MessageBox(text.Replace("%1", recommended?.ToString() ?? ""), (int)MsgBoxTypeEnum.lkMsgBoxTypeInformation, "", "", "", "", "");
        }

        /// <summary>
        /// ConfirmLaunch checks the setup's signature and, unless the version was already
        /// confirmed, its publication; the setup is started only when both pass.
        /// </summary>
        private bool LaunchIfConfirmed(Update update)
        {
            if (_updateHandler == null || !_updateHandler.ConfirmLaunch(update))
            {
                _log?.Warn($"Not launching the update to {update?.Release?.Version}: the maintenance service would refuse its setup, it is withdrawn, or the release service could not confirm it.");
                return false;
            }
            UpdateLauncher.LaunchUpdateApp(update);
            return true;
        }

        internal void UpgradeLinkClicked()
        {
            // On Yes and after consent, the update is stored with Restart set, which this path
            // alone does, and the host quits without its own prompt; OnDisconnection then picks
            // the update up.
            if (ShowMessageBox(_translator.GetString("AutoUpdate.ConfirmQuit"), "Lime CRM", MB_YESNO | MB_ICONQUESTION) == IDYES)
            {
                var update = _updateHandler.AvailableUpdate;
                if (!ConsentToInstall(update))
                    return;
                _updating = update;
                _updating.Restart = true;
                _application.Quit(QuitEnum.lkQuitNoConfirmationPrompt);
            }
        }

        internal void ChangeLogClicked(string url)
        {
            // Opens the URL with the shell's default handler.
            Process.Start(new ProcessStartInfo()
            {
                UseShellExecute = true,
                Verb = "open",
                FileName = url
            });
        }

        internal void LicenseClicked(string url)
        {
            Process.Start(new ProcessStartInfo()
            {
                UseShellExecute = true,
                Verb = "open",
                FileName = url
            });
        }

		public void OnAddInsUpdate(ref Array custom)
		{
		}

		public void OnBeginShutdown(ref Array custom)
		{
		}

		/// <summary>
		/// Offers installation only if shutdown wasn't cancelled, no install is chosen yet, a ready
		/// download exists and host alerts are on; a Yes that passes consent stores the update
		/// without Restart.
		/// </summary>
		private void OnShutDown(ref bool Cancel)
		{
            if (!Cancel && _updating == null && _haveUpdate)
                if ((_updateHandler?.AvailableUpdate?.ReadyForInstall ?? false) && _application.DisplayAlerts)
                {
                    // Asks only when this is the sole running process with the host's executable
                    // name, so no prompt appears while another instance is open.
                    if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length == 1)
                        if (ShowMessageBox(_translator.GetString("AutoUpdate.ShutdownNagMessage"), _translator.GetString("AutoUpdate.ShutdownNagCaption"), MB_YESNO | MB_ICONQUESTION) == IDYES)
                        {
                            var update = _updateHandler.AvailableUpdate;
                            if (ConsentToInstall(update))
                            {
                                _log?.Info("Launching Auto Update through shutdown nag messagebox.");
                                _updating = update;
                            }
						}
				}
		}

		/// <summary>
		/// The confirmed launch is attempted before Shutdown; any exception is only traced, because
		/// the host is already disconnecting the add-in.
		/// </summary>
		public void OnDisconnection(Extensibility.ext_DisconnectMode RemoveMode, ref Array custom)
		{
			try
			{
				if (_updating != null)
				{
                    LaunchIfConfirmed(_updating);
				}
				Shutdown();
			}
			catch (Exception ex)
			{
				Trace.WriteLine($"LimeAutoUpdate.Addin: OnDisconnection failed: {ex}");
			}
		}
		public void OnStartupComplete(ref Array custom)
		{
		}

        private void NagTimerCallback(object obj)
        {
            // Only re-announces a download that is really there.
            var update = _updateHandler?.AvailableUpdate;
            // Comparing with true also treats a null update as not ready.
            if (update?.ReadyForInstall == true)
                ShowNotificationIfPossible(update.Release);
        }

        /// <summary>
        /// Handles an update that is no longer offered by dropping its
        /// reminder and notification.
        /// </summary>
        private void OnUpdateWithdrawn(object sender, UpdateAvailableEventArgs args)
		{
            _log?.Info($"Update {args?.Update?.Release?.Version} is no longer offered, removing its notification.");
            _haveUpdate = false;
            // Nothing is left to nag about, and a later update must be able
            // to start its own reminders.
            _nagTimer?.Dispose ();
            _nagTimer = null;
            RemoveOwnNotification();
        }

        private void CheckForUpdates()
		{
            // Only signals a forced check on the worker thread; the result arrives later through
            // UpdateAvailable, with a null update when nothing is recommended.
            _updateHandler?.TriggerUpdateCheck();
        }

        private void StartupTimerCallback(object obj)
        {
            Startup(false);
        }

        /// <summary>
        /// Carries the product, installed version and channel for the statistics line, and routes
        /// the handler's UpdateAvailable event back to the add-in.
        /// </summary>
        private sealed class UpdateAvailableHandler
        {
            public string productName;
            public Version version;
            public string updateChannel;
            public Addin addin;
            internal void OnUpdateAvailable(object sender, UpdateAvailableEventArgs args)
            {
                // A null update comes from a forced check that found nothing to offer.
                if (args?.Update == null)
                {
                    addin._application?.MessageBox(addin._translator?.GetString("AutoUpdate.NoUpdateAvailable") ?? "There are no update available.", (int)MsgBoxTypeEnum.lkMsgBoxTypeInformation, "", "", "", "", "");
                    return;
                }
                // While the setup is still downloading, only a progress notice is shown; no
                // reminder is scheduled and _haveUpdate stays unchanged.
                if (!args.Update.ReadyForInstall)
                {
                    addin.AddOwnNotification(NotificationIconEnum.lkNotificationIconInformation, (addin._translator?.GetString("AutoUpdate.Downloading") ?? "Downloading %1...").Replace("%1", args.Update.Release.Version.ToString()));
                    return;
                }
				addin._log?.Info("Update Available - handling");
				addin._statsProvider?.LogStatEvent($"update_downloaded_notification;autoupdate;product={productName};installed={version};version={args.Update.Release.Version};channel={updateChannel}");
                addin._haveUpdate = true;
                // One reminder, not one per check.
                if (addin._nagTimer == null)
                    addin._nagTimer = new Timer(addin.NagTimerCallback, null, NagDelay, Timeout.InfiniteTimeSpan);
                addin.ShowNotificationIfPossible(args.Update.Release);
			}
		}
    }
}
