// Stand-in for the Lime desktop client, the start of this project (see README): it loads the
// add-in by its ProgId, connects it to a HostApplication and lets a person act as a user of the
// client would, typing commands. Settings: LimeHost.exe [settings file ...] [Key=Value ...]
using System;
using System.Diagnostics;
using System.Threading;
using Extensibility;

namespace LimeHost
{
    public static class Program
    {
        private const string Help =
            "Commands: notifications | click <link id> (upgrade, changelog, license) | menu (check for updates) | wait <seconds> | quit";

        public static int Main(string[] args)
        {
            var application = new HostApplication(HostApplication.ReadSettings(args))
            {
                Echo = true,
                Ask = prompt =>
                {
                    Console.Write("[message box] yes or no? ");
                    return (Console.ReadLine() ?? "").Trim().StartsWith("y", StringComparison.OrdinalIgnoreCase);
                }
            };
            Trace.Listeners.Add(new JournalTraceListener(application));
            application.ApplyRegistry();

            var addin = HostApplication.CreateAddIn("LimeAutoUpdate.Addin");
            Array custom = new object[0];
            // The AddInInst argument is null in this stub, whereas IDTExtensibility2 hosts pass an
            // object that stands for the add-in instance.
            addin.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addin.OnStartupComplete(ref custom);
            Console.WriteLine("[host] add-in connected. " + Help);

            string line;
            while (!application.QuitRequested && (line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length > 0 ? words[0] : "")
                {
                    case "":
                        break;
                    case "notifications":
                        foreach (var notification in application.HostNotifications.Items)
                        {
                            Console.WriteLine($"[notification] {notification.Icon}: {notification.Text}");
                        }

                        break;
                    case "click":
                        if (words.Length < 2 || !application.HostNotifications.ClickLink(words[1]))
                        {
                            Console.WriteLine("[host] no notification has that link");
                        }

                        break;
                    case "menu":
                        application.Write("[menu] clicked: " + application.MenuItem?.Caption);
                        application.MenuItem?.PerformClick();
                        break;
                    case "wait":
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words.Length > 1 ? words[1] : "1")));
                        break;
                    case "quit":
                        application.Quit(Lime.QuitEnum.lkQuitDefault);
                        break;
                    default:
                        Console.WriteLine(Help);
                        break;
                }
            }

            if (!application.RaiseShutDown())
            {
                Console.WriteLine("[host] shutdown cancelled");
            }

            addin.OnBeginShutdown(ref custom);
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            Console.WriteLine("[host] add-in disconnected, quitting.");
            return 0;
        }
    }
}
