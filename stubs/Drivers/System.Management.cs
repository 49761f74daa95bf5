// Stands in for WMI (System.Management), which Mono does not implement.
// Win32_PnPEntity instances are the lines of the tab-separated file named by the environment
// variable PNP_DEVICES: DeviceID, PNPDeviceID, Caption; none when it is unset or missing. An event
// watcher re-reads the file every WITHIN seconds of its query and raises __InstanceCreationEvent
// for lines added and __InstanceDeletionEvent for lines removed since the previous read.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// An unknown property name throws KeyNotFoundException in this stub, where
        /// System.Management throws ManagementException.
        /// </summary>
        public object this[string propertyName] => properties[propertyName];

        public object GetPropertyValue(string propertyName) => properties[propertyName];

        public void Dispose()
        {
        }

        internal static List<string> ReadLines(string className)
        {
            string path = Environment.GetEnvironmentVariable("PNP_DEVICES");
            // Every class other than Win32_PnPEntity has no instances in this stub.
            if (className != "Win32_PnPEntity" || string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<string>();
            return File.ReadAllLines(path).Where(l => l.Trim().Length > 0).ToList();
        }

        internal static ManagementBaseObject FromLine(string line)
        {
            string[] c = line.Split('\t');
            return new ManagementBaseObject(new Dictionary<string, object>
            {
                { "DeviceID", c[0] },
                { "PNPDeviceID", c.Length > 1 ? c[1] : null },
                { "Caption", c.Length > 2 ? c[2] : null },
            });
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            this.items = items;
        }

        public IEnumerator<ManagementBaseObject> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string queryString;

        public ManagementObjectSearcher(string queryString)
        {
            this.queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only the class named after FROM is used, and a WHERE clause or selected property
            // list is ignored, so every line comes back, unlike real WQL, which filters.
            string className = Regex.Match(queryString, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            return new ManagementObjectCollection(ManagementBaseObject.ReadLines(className).Select(ManagementBaseObject.FromLine).ToList());
        }

        public void Dispose()
        {
        }
    }

    public class WqlEventQuery
    {
        public string QueryString;

        public WqlEventQuery(string queryOrEventClassName)
        {
            QueryString = queryOrEventClassName;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        ManualResetEvent stopped;

        public event EventArrivedEventHandler EventArrived;

        public WqlEventQuery Query { get; set; }

        /// <summary>
        /// Polls on a background thread from the file as it is now; a second Start while running
        /// does nothing.
        /// </summary>
        public void Start()
        {
            string query = Query.QueryString;
            string eventClass = Regex.Match(query, @"FROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
            string className = Regex.Match(query, @"ISA\s+'(\w+)'", RegexOptions.IgnoreCase).Groups[1].Value;
            Match within = Regex.Match(query, @"WITHIN\s+([0-9.]+)", RegexOptions.IgnoreCase);
            if (!within.Success)
                throw new NotSupportedException("The event query needs WITHIN: " + query);
            var interval = TimeSpan.FromSeconds(double.Parse(within.Groups[1].Value, CultureInfo.InvariantCulture));
            lock (this)
            {
                if (stopped != null)
                    return;
                stopped = new ManualResetEvent(false);
                ManualResetEvent signal = stopped;
                List<string> previous = ManagementBaseObject.ReadLines(className);
                new Thread(() => Poll(signal, interval, eventClass, className, previous)) { IsBackground = true }.Start();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                stopped?.Set();
                stopped = null;
            }
        }

        void Poll(ManualResetEvent signal, TimeSpan interval, string eventClass, string className, List<string> previous)
        {
            while (!signal.WaitOne(interval))
            {
                try
                {
                    List<string> current = ManagementBaseObject.ReadLines(className);
                    // Only creation and deletion events are produced here, so other event classes
                    // such as __InstanceModificationEvent never fire, and any WHERE condition
                    // beyond ISA is ignored.
                    IEnumerable<string> changed = eventClass == "__InstanceCreationEvent" ? current.Except(previous)
                        : eventClass == "__InstanceDeletionEvent" ? previous.Except(current) : Enumerable.Empty<string>();
                    previous = current;
                    foreach (string line in changed.ToList())
                    {
                        if (signal.WaitOne(0))
                            return;
                        // The event carries only TargetInstance, without the other properties a
                        // real WMI event has.
                        var target = new Dictionary<string, object> { { "TargetInstance", ManagementBaseObject.FromLine(line) } };
                        EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(target)));
                    }
                }
                catch (Exception)
                {
                    // A file that cannot be read now is read at the next poll; a failing handler
                    // does not end the process.
                }
            }
        }
    }
}
