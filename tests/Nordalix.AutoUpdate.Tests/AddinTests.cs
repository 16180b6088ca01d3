using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Extensibility;
using Lime;
using LimeHost;
using Newtonsoft.Json.Linq;
using Nordalix.AutoUpdate.ReleaseInfo;
using ReleaseService;
using Xunit;

namespace Nordalix.AutoUpdate.Tests
{
    /// <summary>
    /// Runs the add-in as its host does, through the host, release service and Windows stand-ins.
    /// One class: the tests share the registry, the download folder and the environment.
    /// </summary>
    public class AddinTests : IDisposable
    {
        private static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Shared by all instances and bumped with Interlocked.Increment before each server starts,
        /// so the first server listens on 18788 and each later test in the run gets the next unused
        /// port.
        /// </summary>
        private static int _port = 18787;
        /// <summary>
        /// Per-test folder holding releases.json, the setup files and launcher.log; Dispose deletes
        /// it.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "autoupdate-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// In-memory copy of releases.json; Release rewrites the whole file from it after every
        /// change.
        /// </summary>
        private readonly JArray _releases = new JArray();
        private readonly ReleaseServer _server;
        private HostApplication _application;
        private IDTExtensibility2 _addin;
        private JournalTraceListener _listener;
        /// <summary>
        /// Passed by reference to each IDTExtensibility2 call, as the host passes it.
        /// </summary>
        private Array _custom = new object[0];

        public AddinTests()
        {
            Directory.CreateDirectory(_folder);
            // The shared Lime folder under the temp path is removed, so no files from an earlier
            // test remain there.
            var downloads = Path.Combine(Path.GetTempPath(), "Lime");
            if (Directory.Exists(downloads))
            {
                Directory.Delete(downloads, true);
            }

            _server = new ReleaseServer(_folder, Interlocked.Increment(ref _port));
            // The relative path climbs from the test output folder to the stubs/pki folder.
            // Release also takes the signer and TSA keys from that folder.
            Environment.SetEnvironmentVariable("WINTRUST_STUB_CAFILE", Path.GetFullPath(Path.Combine(Root, "../../../../../stubs/pki/ca.pem")));
            Environment.SetEnvironmentVariable("MSI_STUB_INSTALL_DIR", Root);
            Environment.SetEnvironmentVariable("UPDATE_LAUNCHER_STUB_LOG", Path.Combine(_folder, "launcher.log"));
        }

        public void Dispose()
        {
            Disconnect();
            _server.Dispose();
            Directory.Delete(_folder, true);
        }

        private void Release(string version, bool hidden = false, int? signedDaysAgo = 0, string product = "limecrm-desktop", bool timestamped = true)
        {
            var file = $"setup-{version}.exe";
            var pki = Path.GetDirectoryName(Environment.GetEnvironmentVariable("WINTRUST_STUB_CAFILE"));
            if (signedDaysAgo == null)
            {
                File.Copy(Path.Combine(Root, "UpdateLauncher.exe"), Path.Combine(_folder, file), true);
            }
            else
            {
                // The old file is deleted first, so after a failed signing no earlier setup
                // remains under that name.
                File.Delete(Path.Combine(_folder, file));
                // For example, signedDaysAgo 100 gives a Unix time about 100 days before now as
                // the TSA time.
                var time = DateTimeOffset.UtcNow.AddDays(-signedDaysAgo.Value).ToUnixTimeSeconds();
                var timestamp = timestamped ? $"-TSA-certs {pki}/tsa.pem -TSA-key {pki}/tsa.key -TSA-time {time} " : "";
                var sign = Process.Start(new ProcessStartInfo("osslsigncode",
                    $"sign -certs {pki}/signer.pem -key {pki}/signer.key {timestamp}" +
                    $"-in {Path.Combine(Root, "UpdateLauncher.exe")} -out {Path.Combine(_folder, file)}") { UseShellExecute = false, RedirectStandardOutput = true });
                // Standard output is drained before waiting, so the child cannot block on a full
                // pipe.
                sign.StandardOutput.ReadToEnd();
                sign.WaitForExit();
                Assert.Equal(0, sign.ExitCode);
            }

            _releases.Where(r => (string)r["version"] == version).ToList().ForEach(r => r.Remove());
            // Every release carries the "mature" and "released" tags. It is therefore listed for
            // the mature channel, which the default server name selects, and not for a channel
            // such as beta.
            _releases.Add(new JObject { ["product"] = product, ["version"] = version, ["tags"] = new JArray("mature", "released"), ["hidden"] = hidden, ["file"] = file });
            File.WriteAllText(Path.Combine(_folder, "releases.json"), _releases.ToString());
        }

        private HostApplication Connect(params string[] settings)
        {
            var all = new List<string> { "Version=2.1.0.0", "ServerName=crm.customer.example", "Registry.ApiUrl=" + _server.Url, "Registry.DelayOverride=0" };
            _application = new HostApplication(HostApplication.ReadSettings(all.Concat(settings))) { Ask = prompt => true };
            _listener = new JournalTraceListener(_application);
            // Sends the add-in's Trace output into the journal, where Until can see it. Disconnect
            // removes the listener again, so later tests do not write into this host.
            Trace.Listeners.Add(_listener);
            // Written before the add-in is created, so the registry holds only this test's values
            // when the add-in connects.
            _application.ApplyRegistry();
            _addin = HostApplication.CreateAddIn("LimeAutoUpdate.Addin");
            _addin.OnConnection(_application, ext_ConnectMode.ext_cm_Startup, null, ref _custom);
            return _application;
        }

        /// <summary>
        /// Raises ShutDown, ignoring whether it was cancelled, then calls OnBeginShutdown and
        /// OnDisconnection. Clearing _addin makes a second call, such as from Dispose after a
        /// test's own Disconnect, return at once.
        /// </summary>
        private void Disconnect()
        {
            if (_addin == null)
            {
                return;
            }

            _application.RaiseShutDown();
            _addin.OnBeginShutdown(ref _custom);
            _addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
            Trace.Listeners.Remove(_listener);
            _addin = null;
        }

        /// <summary>
        /// Polls the journal every 100 ms until some line contains the text, and fails after 30
        /// seconds with the whole journal in the message. The lock keeps Write from changing the
        /// list while it is joined.
        /// </summary>
        private void Until(string text)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!_application.JournalHas(text))
            {
                lock (_application.Journal)
                {
                    Assert.True(DateTime.UtcNow < deadline, $"Not seen within 30 s: {text}\n{string.Join("\n", _application.Journal)}");
                }


                Thread.Sleep(100);
            }
        }

        [Fact]
        public void PicksTheHigherRecommendationAndAsksForTheChannelTags()
        {
            var lower = new ApiLatestVersion { Version = new Version(2, 1, 1) };
            var higher = new ApiLatestVersion { Version = new Version(2, 1, 2) };
            Assert.Same(higher, BackgroundUpdateHandler.PickHigher(lower, higher));
            Assert.Same(higher, BackgroundUpdateHandler.PickHigher(higher, lower));
            Assert.Same(lower, BackgroundUpdateHandler.PickHigher(lower, null));

            Release("2.1.4.0");
            Connect();
            var found = new Api(_server.Url).GetRecommendedUpdate("mature", "limecrm-desktop", new Version(2, 1, 0, 0), null);
            Assert.Equal(new Version(2, 1, 4, 0), found.Version);
            Assert.Null(new Api(_server.Url).GetRecommendedUpdate("beta", "limecrm-desktop", new Version(2, 1, 0, 0), null));
        }

        [Theory]
        [InlineData("Registry.Channel=beta", "beta")]
        [InlineData("UserChannel=nightly", "nightly")]
        [InlineData("ServerName=crm.cloud-crm.example", "stable")]
        [InlineData("ServerName=localhost", "rc")]
        [InlineData("ServerName=crm.customer.example", "mature")]
        public void ConnectingChoosesTheChannelFromRegistryCoworkerCardThenServerName(string setting, string channel)
        {
            Connect(setting);
            Until($"Update channel is '{channel}'");
            Until("[menu] added: Check for updates");
        }

        [Fact]
        public void CheckingForUpdatesTellsTheUserWhenNothingIsNewer()
        {
            Release("2.1.0.0");
            var application = Connect();
            Until("AutoUpdate looking for updates on channel mature");
            application.MenuItem.PerformClick();
            Until("[message box] There is no update available.");
        }

        [Theory]
        [InlineData("2.1.15.0", "2.1.16.0", NotificationIconEnum.lkNotificationIconInformation)]
        [InlineData("2.1.0.0", "2.1.11.0", NotificationIconEnum.lkNotificationIconWarning)]
        public void DownloadsChecksAndNotifiesThenDropsAWithdrawnUpdate(string installed, string offered, NotificationIconEnum icon)
        {
            Release(offered);
            var application = Connect("Version=" + installed);
            Until($"[notification +] lkNotificationIconInformation: Downloading Lime CRM {offered}...");
            Until($"ready to install (you have {installed})");
            Until($"Stat event: update_downloaded_notification;autoupdate;product=limecrm-desktop;installed={installed};version={offered};channel=mature");
            Assert.Equal(icon, Assert.Single(application.HostNotifications.Items).Icon);

            Release(offered, hidden: true);
            application.MenuItem.PerformClick();
            Until($"[notification -] Lime CRM {offered} is ready to install");
            Assert.Empty(application.HostNotifications.Items);
        }

        [Fact]
        public void TheUpgradeLinkQuitsAndLaunchesTheUpdate()
        {
            Release("2.1.3.0");
            var application = Connect();
            Until("ready to install");
            // "upgrade" is the id of an anchor in the ready notification's text, which ClickLink
            // finds with its link pattern.
            Assert.True(application.HostNotifications.ClickLink("upgrade"));
            Until("[host] quit requested (lkQuitNoConfirmationPrompt)");
            Disconnect();

            var log = Path.Combine(_folder, "launcher.log");
            for (var i = 0; i < 100 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }

            var launched = File.ReadAllText(log);
            Assert.Contains("--installer=", launched);
            Assert.Contains("limecrm-desktop@2.1.3.0", launched);
            Assert.Contains("LaunchLime=1", launched);
            Assert.Contains("--elevate --wait=LimeDummy.exe", launched);
        }

        [Fact]
        public void TheShutdownNagLaunchesWithoutRestart()
        {
            Release("2.1.3.0");
            Connect();
            Until("ready to install");
            Disconnect();
            Until("Launching Auto Update through shutdown nag messagebox.");
            var log = Path.Combine(_folder, "launcher.log");
            for (var i = 0; i < 100 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }

            Assert.Contains("LaunchLime=0", File.ReadAllText(log));
        }

        [Fact]
        public void AFailedDownloadOffersTheEarlierReadyUpdateAgain()
        {
            Release("2.1.3.0");
            var application = Connect();
            Until("Lime CRM 2.1.3.0 is ready to install");
            Release("2.1.4.0");
            File.Delete(Path.Combine(_folder, "setup-2.1.4.0.exe"));
            application.MenuItem.PerformClick();
            Until("BackgroundUpdateHandler: Download failed");
            Until("Offering the downloaded version 2.1.3.0 again.");
            Assert.Contains(application.HostNotifications.Items, n => n.Text.Contains("2.1.3.0 is ready to install"));
        }

        [Fact]
        public void AFailedCheckForUpdatesKeepsTheReadyUpdate()
        {
            Release("2.1.3.0");
            var application = Connect();
            Until("Lime CRM 2.1.3.0 is ready to install");
            // Stopping the server makes the next check fail. The ready notification must survive,
            // yet clicking upgrade then logs that the update could not be confirmed.
            _server.Dispose();
            application.MenuItem.PerformClick();
            Until("Waiting for 0."); // the back-off after a failed check: under an hour
            Assert.False(application.JournalHas("There is no update available."));
            Assert.Contains(application.HostNotifications.Items, n => n.Text.Contains("2.1.3.0 is ready to install"));
            Assert.True(application.HostNotifications.ClickLink("upgrade"));
            Until("could not be confirmed");
        }

        [Theory]
        [InlineData(100, true)]
        [InlineData(null, true)]
        [InlineData(0, false)]
        public void ASetupSignedLongAgoUntimestampedOrNotAtAllIsNotOffered(int? signedDaysAgo, bool timestamped)
        {
            Release("2.1.3.0", signedDaysAgo: signedDaysAgo, timestamped: timestamped);
            var application = Connect();
            Until("Update 2.1.3.0 is no longer offered, removing its notification.");
            Assert.DoesNotContain(application.HostNotifications.Items, n => n.Text.Contains("ready to install"));
        }

        [Fact]
        public void AnUnknownProductIsNoUpdateAndAnUnconfiguredServiceFails()
        {
            // No release exists yet, so releases.json is missing and the server answers 501, which
            // Api raises as NotImplementedException. After a release for another product only, the
            // server answers 404 and Api returns null.
            Connect();
            var api = new Api(_server.Url);
            Assert.Throws<NotImplementedException>(() => api.GetRecommendedUpdate("mature", "limecrm-desktop", new Version(2, 1, 0, 0), null));
            Release("2.1.3.0", product: "other");
            Assert.Null(api.GetRecommendedUpdate("mature", "limecrm-desktop", new Version(2, 1, 0, 0), null));
        }
    }
}
