// Stand-in for WMI (System.Management) off Windows: the types and members the agent uses, answered by
// the stand-in machine (Machine.cs): the machine file named by WINDOWSHOST_MACHINE, the live process
// table, Mono's event log and Mono's registry.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using WindowsHost;

namespace System.Management
{
    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions
    {
    }

    public class ManagementPath
    {
        public ManagementPath() : this(null)
        {
        }

        public ManagementPath(string path)
        {
            Path = path ?? string.Empty;
            var text = Path;
            string ns = null;
            int eq = text.IndexOf('='), colon = text.IndexOf(':');
            if (colon >= 0 && (eq < 0 || colon < eq))
            {
                ns = text.Substring(0, colon);
                text = text.Substring(colon + 1);
            }
            else if (eq < 0 && text.IndexOfAny(new[] { '\\', '/' }) >= 0)
            {
                ns = text;
                text = string.Empty;
            }
            if (ns != null && (ns.StartsWith(@"\\", StringComparison.Ordinal) || ns.StartsWith("//", StringComparison.Ordinal)))
            {
                int cut = ns.IndexOfAny(new[] { '\\', '/' }, 2);
                ns = cut < 0 ? string.Empty : ns.Substring(cut + 1);
            }
            NamespacePath = ns ?? string.Empty;
            int dot = text.IndexOf('.');
            ClassName = dot < 0 ? text : text.Substring(0, dot);
            Keys = dot < 0 ? null : text.Substring(dot + 1);
        }

        public static ManagementPath DefaultPath { get; set; } = new ManagementPath(@"\\.\root\cimv2");

        public string Path { get; }

        public string NamespacePath { get; }

        public string ClassName { get; }

        /// <summary>The key part of an object path ("Name='x'"), null for a class or namespace path.</summary>
        internal string Keys { get; }

        public override string ToString() => Path;
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(new ManagementPath(path), null)
        {
        }

        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options)
        {
        }

        /// <summary>The options are accepted and not needed: the stand-in machine asks for no privileges.</summary>
        public ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            Path = path ?? ManagementPath.DefaultPath;
        }

        public ManagementPath Path { get; set; }

        /// <summary>The stand-in machine is local and always reachable: nothing to connect.</summary>
        public void Connect()
        {
        }

        internal string Namespace => Machine.Namespace(Path.NamespacePath);
    }

    public abstract class ManagementQuery
    {
        public virtual string QueryString { get; set; }
    }

    public class ObjectQuery : ManagementQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryOrClassName)
            : base(queryOrClassName.Trim().IndexOf(' ') < 0 ? "select * from " + queryOrClassName.Trim() : queryOrClassName)
        {
        }

        public SelectQuery(string className, string condition, string[] selectedProperties)
            : base("select " + (selectedProperties == null || selectedProperties.Length == 0 ? "*" : string.Join(", ", selectedProperties)) +
                   " from " + className + (string.IsNullOrEmpty(condition) ? string.Empty : " where " + condition))
        {
        }
    }

    public class EventQuery : ManagementQuery
    {
        public EventQuery(string query)
        {
            QueryString = query;
        }
    }

    public class WqlEventQuery : EventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
            : base(queryOrEventClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase) ? queryOrEventClassName : "select * from " + queryOrEventClassName)
        {
        }

        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
            : base(string.Format(CultureInfo.InvariantCulture, "select * from {0} within {1}{2}", eventClassName, withinInterval.TotalSeconds,
                                 string.IsNullOrEmpty(condition) ? string.Empty : " where " + condition))
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> _items;

        internal PropertyDataCollection(List<PropertyData> items)
        {
            _items = items;
        }

        /// <summary>A property the object does not carry reads as null (WMI's value for an unset property).</summary>
        public virtual PropertyData this[string propertyName] =>
            _items.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase)) ?? new PropertyData(propertyName, null);

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class ManagementBaseObject : Component
    {
        internal PropertyDataCollection Data;

        internal ManagementBaseObject(ManagementPath classPath, List<PropertyData> properties)
        {
            ClassPath = classPath;
            Data = properties == null ? null : new PropertyDataCollection(properties);
        }

        public virtual ManagementPath ClassPath { get; }

        public virtual PropertyDataCollection Properties => Data;

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName) => Properties[propertyName].Value;
    }

    public class ManagementObject : ManagementBaseObject
    {
        private readonly ManagementPath _path;

        /// <summary>Binds to the instance the object path names (such as "Win32_Service.Name='x'") on first use.</summary>
        public ManagementObject(ManagementPath path)
            : this(string.IsNullOrEmpty(path.NamespacePath) ? new ManagementScope(ManagementPath.DefaultPath, null) : new ManagementScope(path, null), path, null)
        {
        }

        internal ManagementObject(ManagementScope scope, ManagementPath classPath, List<PropertyData> properties) : base(classPath, properties)
        {
            Scope = scope;
            _path = classPath;
        }

        public ManagementScope Scope { get; set; }

        public override PropertyDataCollection Properties
        {
            get
            {
                if (Data == null)
                {
                    var found = Machine.Query(Scope, "select * from " + _path.ClassName + " where " + _path.Keys).FirstOrDefault();
                    if (found == null)
                    {
                        // A missing instance throws InvalidOperationException here, where
                        // System.Management throws ManagementException with the NotFound error
                        // code.
                        throw new InvalidOperationException("Not found: " + _path.Path);
                    }
                    Data = found.Data;
                }
                return Data;
            }
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(scope ?? new ManagementScope(ManagementPath.DefaultPath, null), path ?? new ManagementPath(), new List<PropertyData>())
        {
        }

        /// <summary>The classes of the scope's namespace (no class hierarchy: a named class has none).</summary>
        public ManagementObjectCollection GetSubclasses() => new ManagementObjectCollection(
            string.IsNullOrEmpty(ClassPath.ClassName)
                ? Machine.ClassNames(Scope.Namespace).Select(c => new ManagementClass(Scope, new ManagementPath(@"\\.\" + Scope.Namespace + ":" + c), null)).ToList<ManagementBaseObject>()
                : new List<ManagementBaseObject>());
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items)
        {
            _items = items;
        }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_items);

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The body is empty here, while System.Management's collection releases the WMI objects it
        /// holds when disposed.
        /// </summary>
        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementBaseObject> _items;
            private int _index = -1;

            internal ManagementObjectEnumerator(List<ManagementBaseObject> items)
            {
                _items = items;
            }

            public ManagementBaseObject Current => _items[_index];

            object IEnumerator.Current => Current;

            public bool MoveNext() => ++_index < _items.Count;

            public void Reset() => _index = -1;

            public void Dispose()
            {
            }
        }
    }

    public class ManagementObjectSearcher : Component
    {
        public ManagementObjectSearcher(string queryString) : this((ManagementScope)null, new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ObjectQuery query) : this((ManagementScope)null, query)
        {
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        private readonly ManagementScope _scope;
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _scope = scope ?? new ManagementScope(ManagementPath.DefaultPath, null);
            _query = query;
        }

        public ManagementObjectCollection Get() => new ManagementObjectCollection(Machine.Query(_scope, _query.QueryString));
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>DMTF "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC) to local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            // Every field is parsed as digits here, so a DMTF string with asterisks in its unused
            // fields throws FormatException; System.Management's converter accepts those
            // asterisks.
            var time = DateTime.ParseExact(dmtfDate.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            var offset = int.Parse(dmtfDate.Substring(21), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            return new DateTime(time.AddMinutes(-offset).Ticks, DateTimeKind.Utc).ToLocalTime();
        }

        public static string ToDmtfDateTime(DateTime date)
        {
            var local = date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
            var offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") +
                   Math.Abs(offset).ToString("000", CultureInfo.InvariantCulture);
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; }
    }

    /// <summary>
    /// Polls on a background thread, within the query's interval: Start takes the first snapshot,
    /// each later poll raises EventArrived for what changed since the previous one.
    /// </summary>
    public class ManagementEventWatcher : Component
    {
        private readonly ManagementScope _scope;
        private readonly EventQuery _query;
        private Thread _thread;
        private ManualResetEvent _stop;

        public ManagementEventWatcher(ManagementScope scope, EventQuery query)
        {
            _scope = scope ?? new ManagementScope(ManagementPath.DefaultPath, null);
            _query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            if (_thread != null)
            {
                return;
            }
            var poller = new EventPoller(_scope, _query.QueryString);
            var stop = _stop = new ManualResetEvent(false);
            _thread = new Thread(() =>
            {
                while (!stop.WaitOne(poller.Interval))
                {
                    try
                    {
                        foreach (var e in poller.Poll())
                        {
                            EventArrived?.Invoke(this, new EventArrivedEventArgs(e));
                        }
                    }
                    catch (Exception)
                    {
                        // A failed poll (machine file mid-edit, handler error) is retried next interval.
                    }
                }
            }) { IsBackground = true, Name = "ManagementEventWatcher" };
            _thread.Start();
        }

        public void Stop()
        {
            var thread = _thread;
            if (thread == null)
            {
                return;
            }
            _thread = null;
            _stop.Set();
            if (thread != Thread.CurrentThread)
            {
                thread.Join();
            }
        }

        protected override void Dispose(bool disposing)
        {
            Stop();
            base.Dispose(disposing);
        }
    }
}
