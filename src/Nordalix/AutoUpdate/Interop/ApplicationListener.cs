/*
 * Receives link clicks raised by a Lime notifications COM object and passes them on to the add-in
 * according to the link id, and tears that connection down in Terminate. OnLinkClicked matches the
 * id against three known values and forwards the url where needed. Terminate unsubscribes the
 * stored handler through the COM connection point, releases both COM references and clears the
 * fields.
 */
using Nordalix.AutoUpdate.Logging;

namespace Nordalix.AutoUpdate.Interop
{
    using System.Runtime.InteropServices;
    using Lime;
    using Nordalix.AutoUpdate;
    using Nordalix.AutoUpdate.Logging;
    using Nordalix.Translation;
    using INotificationsEvents_LinkClickedEventHandler = Lime.INotificationsEvents_LinkClickedEventHandler;

    internal class ApplicationListener
    {
        private readonly ILogger _log;

        private volatile Application _application;

        private volatile Lime.Notifications _notifications;

        private readonly BackgroundUpdateHandler _updateHandler;

        private readonly ITranslator _translator;

        /// <summary>
        /// Terminate removes exactly this delegate from the LinkClicked event.
        /// </summary>
        private readonly INotificationsEvents_LinkClickedEventHandler _linkClickedHandler;

        private Addin _addin;

        #region Event handling

        private void OnLinkClicked(string url, string id)
        {
            try
            {
                // The id alone selects the action; the url is passed on only for changelog and
                // license, and upgrade ignores it.
                switch (id)
                {
                    case "upgrade":
                        _log.Debug("Upgrade link clicked.");
                        _addin.UpgradeLinkClicked();
                        break;

                    case "changelog":
                        {
                            _log.Debug("Changelog link clicked, url is " + url);
                            _addin.ChangeLogClicked(url);
                            break;
                        }
                    case "license":
                        _log.Debug("License link clicked, url is " + url);
                        _addin.LicenseClicked(url);
                        break;

                    default:
                        _log.Warn(
                            "Unsupported link having id {0} and url {1} clicked.",
                            id ?? "<none>",
                            url ?? "<none>");
                        break;
                }
            }
            catch
            {
                //Ignore exceptions
            }
        }

        #endregion

        public void Terminate()
        {
            // All three must be set; if any is null, nothing is unsubscribed or released, but the
            // fields below are still cleared.
            if (_application != null && _linkClickedHandler != null && _notifications != null)
            {
                var connectionPoint = new System.Runtime.InteropServices.ComAwareEventInfo(
                    typeof(Lime.INotificationsEvents_Event),
                    "LinkClicked");
                // The handler is detached before the release, since detaching needs a live
                // reference to _notifications.
                connectionPoint.RemoveEventHandler(_notifications, _linkClickedHandler);
                Marshal.ReleaseComObject(_notifications);
                Marshal.ReleaseComObject(_application);
            }

            // Clearing both fields makes a second Terminate call skip the release block.
            _application = null;
            _notifications = null;
        }
    }

}
