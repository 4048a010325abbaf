// Stand-in for Windows Management Instrumentation (the System.Management package), which works only on Windows.
// It is not WMI: it holds the Win32_PnPEntity rows of the devices that PlugAndPlay.Plug has plugged in, answers
// "select … from Win32_PnPEntity where …" over them, and raises EventArrived on every started watcher at each
// plug and unplug. Only what InstrumentPoller uses is here.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// The devices plugged into this stand-in's machine.
    /// </summary>
    public static class PlugAndPlay
    {
        private static readonly List<ManagementBaseObject> _devices = new List<ManagementBaseObject>();

        private static readonly List<ManagementEventWatcher> _watchers = new List<ManagementEventWatcher>();

        /// <summary>
        /// Plugs a device in (a Win32_PnPEntity row) and tells the started watchers.
        /// </summary>
        public static void Plug(string pnpDeviceId, string name, string service, string classGuid)
        {
            var device = new ManagementBaseObject(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                { "PNPDeviceID", pnpDeviceId },
                { "Name", name },
                { "Service", service },
                { "ClassGuid", classGuid }
            });
            lock (_devices)
            {
                _devices.Add(device);
            }

            Changed();
        }

        /// <summary>
        /// Unplugs the device with that PNPDeviceID and tells the started watchers.
        /// </summary>
        public static void Unplug(string pnpDeviceId)
        {
            lock (_devices)
            {
                _devices.RemoveAll(d => string.Equals((string)d["PNPDeviceID"], pnpDeviceId, StringComparison.OrdinalIgnoreCase));
            }

            Changed();
        }

        internal static List<ManagementBaseObject> Devices()
        {
            lock (_devices)
            {
                return _devices.ToList();
            }
        }

        internal static void Watch(ManagementEventWatcher watcher, bool started)
        {
            lock (_watchers)
            {
                _watchers.Remove(watcher);
                if (started)
                {
                    _watchers.Add(watcher);
                }
            }
        }

        private static void Changed()
        {
            List<ManagementEventWatcher> watchers;
            lock (_watchers)
            {
                watchers = _watchers.ToList();
            }

            foreach (var watcher in watchers)
            {
                watcher.Raise();
            }
        }
    }

    /// <summary>
    /// A WMI object: its properties by name.
    /// </summary>
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                return _properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }
    }

    public class ManagementScope
    {
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; private set; }
    }

    public class WqlEventQuery : ObjectQuery
    {
        public WqlEventQuery(string queryString)
            : base(queryString)
        {
        }
    }

    /// <summary>
    /// Answers a query over the plugged-in devices.
    /// </summary>
    public class ManagementObjectSearcher
    {
        private static readonly Regex _condition = new Regex(@"^\s*(\w+)\s*(=|like)\s*'([^']*)'\s*$", RegexOptions.IgnoreCase);

        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// The devices that meet every condition of the WHERE clause (Prop = '…' or Prop like '…' with % wildcards,
        /// joined by AND, compared without regard to case as WQL does).
        /// </summary>
        public IEnumerable<ManagementBaseObject> Get()
        {
            var where = Regex.Split(_query.QueryString, @"\swhere\s", RegexOptions.IgnoreCase);
            var tests = new List<Func<ManagementBaseObject, bool>>();
            if (where.Length > 1)
            {
                foreach (var text in Regex.Split(where[1], @"\sand\s", RegexOptions.IgnoreCase))
                {
                    var condition = _condition.Match(text);
                    if (!condition.Success)
                    {
                        throw new ArgumentException("Invalid query: " + text);
                    }

                    var property = condition.Groups[1].Value;
                    var pattern = condition.Groups[2].Value == "="
                        ? Regex.Escape(condition.Groups[3].Value)
                        : Regex.Escape(condition.Groups[3].Value).Replace("%", ".*");
                    var value = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    tests.Add(device => device[property] is string found && value.IsMatch(found));
                }
            }

            return PlugAndPlay.Devices().Where(device => tests.All(test => test(device))).ToList();
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raises EventArrived at each plug and unplug while started.
    /// </summary>
    public class ManagementEventWatcher : IDisposable
    {
        public event EventHandler<EventArrivedEventArgs> EventArrived;

        public WqlEventQuery Query { get; set; }

        public void Start()
        {
            PlugAndPlay.Watch(this, true);
        }

        public void Stop()
        {
            PlugAndPlay.Watch(this, false);
        }

        public void Dispose()
        {
            Stop();
        }

        internal void Raise()
        {
            EventArrived?.Invoke(this, new EventArrivedEventArgs());
        }
    }
}
