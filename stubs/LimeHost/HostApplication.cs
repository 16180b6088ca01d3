// Stand-in for the Lime desktop client's application object, as the add-in sees it through its
// interop interfaces: version, locale, tags, the database (server name, configuration values),
// the active user's coworker card with its update channel option, notifications with links, a
// menu item, message boxes, the log and the stats provider. What the add-in does to it is
// printed and kept in Journal. Its settings (see README) come from a file or the command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Extensibility;
using Lime;
using Microsoft.Win32;

namespace LimeHost
{
    public class HostApplication : Application, LDE.Database, LDE.User, LDE.Record, LDE.Fields, LDE.IField, LDE.Options, Nordalix.Logger.LoggerFactory
    {
        public const string SettingsKey = @"HKEY_CURRENT_USER\SOFTWARE\Nordalix\Lime\Settings\Custom\AutoUpdate";
        private const int MB_YESNO = 4;
        private const int IDOK = 1, IDYES = 6, IDNO = 7;

        private readonly Dictionary<string, string> _settings;
        private readonly Dictionary<string, object> _tags = new Dictionary<string, object>();
        private readonly Lime.Net.Stats.StatsProvider _stats = new Lime.Net.Stats.StatsProvider();

        public HostApplication(Dictionary<string, string> settings)
        {
            _settings = settings;
            foreach (var setting in settings.Where(s => s.Key.StartsWith("Tag.")))
            {
                _tags[setting.Key.Substring(4)] = setting.Value;
            }

            Notifications = new HostNotifications(this);
        }

        public readonly List<string> Journal = new List<string>();
        public bool Echo { get; set; }
        public Func<string, bool> Ask { get; set; } = prompt => false;
        public bool QuitRequested { get; private set; }
        public HostMenuItem MenuItem { get; private set; }
        public HostNotifications HostNotifications => (HostNotifications)Notifications;

        public event IApplicationEvents_ShutDownEventHandler ShutDown;

        /// <summary>
        /// Reads "key=value" settings from the files and pairs given (later ones win).
        /// </summary>
        public static Dictionary<string, string> ReadSettings(IEnumerable<string> filesAndPairs)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var argument in filesAndPairs)
            {
                var lines = argument.Contains("=") ? new[] { argument } : File.ReadAllLines(argument);
                foreach (var line in lines.Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
                {
                    var at = line.IndexOf('=');
                    settings[line.Substring(0, at).Trim()] = line.Substring(at + 1).Trim();
                }
            }

            return settings;
        }

        /// <summary>
        /// Writes the Registry.* settings as the add-in's registry values, and no others.
        /// </summary>
        public void ApplyRegistry()
        {
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey.Substring(SettingsKey.IndexOf('\\') + 1), false);
            foreach (var setting in _settings.Where(s => s.Key.StartsWith("Registry.")))
            {
                var name = setting.Key.Substring(9);
                Registry.SetValue(SettingsKey, name, int.TryParse(setting.Value, out var number) ? (object)number : setting.Value);
            }
        }

        /// <summary>
        /// Creates the add-in registered under the ProgId from the assemblies beside the host.
        /// </summary>
        public static IDTExtensibility2 CreateAddIn(string progId)
        {
            // Unlike a COM host, which activates a ProgId through its registration in the
            // registry, this stub loads every DLL in its own folder and creates the first type
            // whose ProgIdAttribute matches. DLLs that fail to load or reflect are skipped.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(file).GetTypes();
                }
                catch (Exception)
                {
                    continue;
                }

                var type = types.FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
                if (type != null)
                {
                    return (IDTExtensibility2)Activator.CreateInstance(type);
                }
            }

            throw new InvalidOperationException($"No add-in is registered as {progId}.");
        }

        public void Write(string line)
        {
            lock (Journal)
            {
                Journal.Add(line);
            }

            if (Echo)
            {
                Console.WriteLine(line);
            }
        }

        public bool JournalHas(string text)
        {
            lock (Journal)
            {
                return Journal.Any(line => line.Contains(text));
            }
        }

        /// <summary>
        /// Raises ShutDown; true when nothing cancelled it.
        /// </summary>
        public bool RaiseShutDown()
        {
            var cancel = false;
            ShutDown?.Invoke(ref cancel);
            return !cancel;
        }

        private string Setting(string name) => _settings.TryGetValue(name, out var value) ? value : null;

        // IApplication
        public void Quit(QuitEnum flags = QuitEnum.lkQuitDefault)
        {
            Write($"[host] quit requested ({flags})");
            QuitRequested = true;
        }

        public string Version => Setting("Version") ?? "2.0.0.0";
        public LDE.Database Database => this;
        public LDE.User ActiveUser => this;
        public string Locale => Setting("Locale") ?? "en-us";

        public object this[string Name]
        {
            get => _tags.TryGetValue(Name, out var value) ? value : null;
            set => _tags[Name] = value;
        }

        public Notifications Notifications { get; }
        public void SplashMessage(string Message) => Write("[splash] " + Message);
        public Nordalix.Logger.LoggerFactory LoggerFactory => this;
        public IStatsProvider StatsProvider => _stats;
        public bool DisplayAlerts => !string.Equals(Setting("DisplayAlerts"), "false", StringComparison.OrdinalIgnoreCase);

        public int MessageBox(string Prompt, int Type, string Caption, string Button1, string Button2, string Button3, string HelpText)
        {
            Write("[message box] " + Prompt.Replace("\r\n", " "));
            if ((Type & 0xF) != MB_YESNO)
            {
                return IDOK;
            }

            var yes = Ask(Prompt);
            Write("[message box] answered " + (yes ? "yes" : "no"));
            return yes ? IDYES : IDNO;
        }

        public MenuItem AddMenuItem(string Caption)
        {
            Write("[menu] added: " + Caption);
            return MenuItem = new HostMenuItem(Caption);
        }

        // LDE.Database
        public string ActiveServerName => Setting("ServerName");
        public string LookupConfiguration(string Name) => Setting("Config." + Name);

        // LDE.User: the coworker card
        public LDE.Record Record => this;

        // LDE.Record and LDE.Fields: an updatechannel option field when UserChannel is set
        public LDE.Fields Fields => this;
        public bool Exists(string Name) => Name == "updatechannel" && Setting("UserChannel") != null;
        object LDE.Record.this[string Name] => Exists(Name) ? this : throw new ArgumentException("No field " + Name);
        public object get_Value(string Name) => Exists(Name) && Setting("UserChannel").Length > 0 ? (object)1 : null;

        // LDE.IField and LDE.Options: one active option, value 1, keyed by the UserChannel
        public LDE.Options this[LDE.FieldOptionsEnum Type] => this;

        public object Lookup(object Value, LDE.LookupOptionEnum Option)
        {
            return Option == LDE.LookupOptionEnum.lkLookupOptionByValue && Equals(Value, 1)
                ? new HostOption(Setting("UserChannel"))
                : null;
        }

        // Nordalix.Logger
        public Nordalix.Logger.ILogger CreateLogger(string Category, string Name) => new HostLogger(this, Category + "/" + Name);
    }

    public class HostOption : LDE.Option
    {
        public HostOption(string key) => Key = key;

        public string Key { get; }
    }

    public class HostLogger : Nordalix.Logger.ILogger
    {
        private readonly HostApplication _application;
        private readonly string _name;

        public HostLogger(HostApplication application, string name)
        {
            _application = application;
            _name = name;
        }

        public void Log(string Message) => _application.Write($"[log] {_name} info: {Message}");
        public void LogWarning(string Message) => _application.Write($"[log] {_name} warning: {Message}");
        public void LogError(string Message) => _application.Write($"[log] {_name} error: {Message}");
    }

    public class HostMenuItem : MenuItem
    {
        public HostMenuItem(string caption) => Caption = caption;

        public string Caption { get; }

        public event IMenuItemEvents_ClickEventHandler Click;

        public void PerformClick() => Click?.Invoke();
    }

    public class HostNotification : Notification
    {
        public HostNotification(NotificationIconEnum icon, string text)
        {
            Icon = icon;
            Text = text;
        }

        public NotificationIconEnum Icon { get; }
        public string Text { get; }
    }

    public class HostNotifications : Notifications
    {
        private static readonly Regex Link = new Regex("<a id=\"(?<id>[^\"]*)\" href=\"(?<url>[^\"]*)\">(?<text>.*?)</a>");
        private readonly HostApplication _application;
        private readonly List<HostNotification> _items = new List<HostNotification>();

        public HostNotifications(HostApplication application) => _application = application;

        public event INotificationsEvents_LinkClickedEventHandler LinkClicked;

        public List<HostNotification> Items
        {
            get
            {
                lock (_items)
                {
                    return _items.ToList();
                }
            }
        }

        public int Count => Items.Count;

        public Notification Add(NotificationIconEnum Icon, string Text)
        {
            var notification = new HostNotification(Icon, Text);
            lock (_items)
            {
                _items.Insert(0, notification);
            }

            _application.Write($"[notification +] {Icon}: {Text}");
            return notification;
        }

        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }

            _application.Write("[notification] cleared");
        }

        public Notification Item(int Index) => Items[Index - 1];

        public void Remove(Notification Item)
        {
            lock (_items)
            {
                _items.Remove((HostNotification)Item);
            }

            _application.Write("[notification -] " + Item.Text);
        }

        /// <summary>
        /// Clicks the link with that id in the newest notification that has one; false when none has.
        /// </summary>
        public bool ClickLink(string id)
        {
            var link = Items.SelectMany(n => Link.Matches(n.Text).Cast<Match>()).FirstOrDefault(m => m.Groups["id"].Value == id);
            if (link == null)
            {
                return false;
            }

            _application.Write($"[host] link clicked: {id} {link.Groups["url"].Value}");
            LinkClicked?.Invoke(link.Groups["url"].Value, id);
            return true;
        }
    }

    public class JournalTraceListener : System.Diagnostics.TraceListener
    {
        private readonly HostApplication _application;

        public JournalTraceListener(HostApplication application) => _application = application;

        public override void Write(string message) => _application.Write("[trace] " + message);
        public override void WriteLine(string message) => _application.Write("[trace] " + message);
    }
}
