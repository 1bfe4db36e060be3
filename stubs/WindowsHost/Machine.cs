// Stand-in machine behind the WMI and service control manager stand-ins: the XML machine file named by
// WINDOWSHOST_MACHINE (re-read on every query, written back on service start/stop), Win32_Process from
// /proc, Win32_NTLogEvent from Mono's event log, RegistryValueChangeEvent from Mono's registry, and a
// small WQL: select <*|a, b> from Class [within n] [where ...] with =, >, isa, and, or and parentheses.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace WindowsHost
{
    internal static class Machine
    {
        private const string Cimv2 = @"root\cimv2";
        private static readonly object Sync = new object();

        private static string FilePath =>
            Environment.GetEnvironmentVariable("WINDOWSHOST_MACHINE") ?? throw new InvalidOperationException("WINDOWSHOST_MACHINE names no machine file.");

        internal static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static string Namespace(string path)
        {
            var ns = (path ?? string.Empty).Replace('/', '\\').Trim('\\').ToLowerInvariant();
            return ns.Length == 0 ? Cimv2 : ns;
        }

        internal static XElement Load()
        {
            lock (Sync)
            {
                return XDocument.Load(FilePath).Root;
            }
        }

        /// <summary>Changes the machine file and writes it back whole (replacing it, so readers never see half a file).</summary>
        internal static void Update(Action<XElement> change)
        {
            lock (Sync)
            {
                var doc = XDocument.Load(FilePath, LoadOptions.PreserveWhitespace);
                change(doc.Root);
                var temp = FilePath + ".tmp";
                using (var writer = new StreamWriter(temp, false, new UTF8Encoding(false)))
                {
                    doc.Save(writer, SaveOptions.DisableFormatting);
                }
                File.Replace(temp, FilePath, null);
            }
        }

        internal static XElement Service(XElement machine, string name) =>
            machine.Elements("service").FirstOrDefault(s => Eq((string)s.Attribute("Name"), name) || Eq((string)s.Attribute("DisplayName"), name))
            ?? throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Service {0} was not found on computer '.'.", name));

        internal static List<ManagementBaseObject> Query(ManagementScope scope, string query)
        {
            // A class with no instances, or one the machine file never names, gives an empty list
            // here, while WMI throws a ManagementException for an invalid class.
            var q = Wql.Parse(query);
            return Instances(scope.Namespace, q.ClassName).Where(q.Where).Select(o => q.Select == null ? o : Project(o, q.Select)).ToList();
        }

        /// <summary>
        /// Only classes with an instance element for that namespace in the file are listed, so
        /// Win32_Process, Win32_NTLogEvent and Win32_Service appear only when such an element names
        /// them; WMI enumerates its classes whether or not they have instances.
        /// </summary>
        internal static IEnumerable<string> ClassNames(string ns) =>
            Load().Elements("instance").Where(e => Eq(Namespace((string)e.Attribute("namespace")), ns)).Select(e => (string)e.Attribute("class"))
                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        internal static List<ManagementBaseObject> Instances(string ns, string className)
        {
            if (ns == Cimv2 && Eq(className, "Win32_Process"))
            {
                return Processes();
            }
            if (ns == Cimv2 && Eq(className, "Win32_NTLogEvent"))
            {
                return LogEvents();
            }
            var machine = Load();
            if (ns == Cimv2 && Eq(className, "Win32_Service"))
            {
                // Every service attribute but ProcessId stays a string, so Started, AcceptStop and
                // similar properties are strings here, while WMI's Win32_Service types them as
                // boolean or uint32.
                return machine.Elements("service")
                              .Select(s => Obj(ns, "Win32_Service", s.Attributes().Select(a => Typed(a.Name.LocalName, a.Value, a.Name.LocalName == "ProcessId" ? "uint32" : null))))
                              .ToList();
            }
            return machine.Elements("instance")
                          .Where(e => Eq(Namespace((string)e.Attribute("namespace")), ns) && Eq((string)e.Attribute("class"), className))
                          .Select(e => Obj(ns, (string)e.Attribute("class"),
                                           e.Elements("property").Select(p => Typed((string)p.Attribute("name"), (string)p.Attribute("value"), (string)p.Attribute("type")))))
                          .ToList();
        }

        internal static ManagementBaseObject Obj(string ns, string className, IEnumerable<PropertyData> properties) =>
            new ManagementObject(new ManagementScope(@"\\.\" + ns), new ManagementPath(@"\\.\" + ns + ":" + className), properties.ToList());

        internal static PropertyData Prop(string name, object value) => new PropertyData(name, value);

        /// <summary>A file value as its CIM type: boolean, uint32; anything else (string, datetime) stays a string.</summary>
        private static PropertyData Typed(string name, string value, string type)
        {
            switch (value == null ? null : type)
            {
                case "boolean": return Prop(name, bool.Parse(value));
                case "uint32": return Prop(name, uint.Parse(value, CultureInfo.InvariantCulture));
                // Types other than boolean and uint32, such as sint32, uint16 or uint64, stay
                // strings here, unlike WMI, which returns each property in its declared CIM type.
                default: return Prop(name, value);
            }
        }

        /// <summary>
        /// A selected property the class lacks comes back as null here; WMI rejects a query that
        /// selects an unknown property as invalid.
        /// </summary>
        private static ManagementBaseObject Project(ManagementBaseObject o, string[] names) =>
            Obj(Namespace(o.ClassPath.NamespacePath), o.ClassPath.ClassName, names.Select(n => o.Properties.Cast<PropertyData>().FirstOrDefault(p => Eq(p.Name, n)) ?? Prop(n, null)));

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static List<ManagementBaseObject> Processes()
        {
            var btime = File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime ", StringComparison.Ordinal)).Substring(6);
            var boot = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(btime, CultureInfo.InvariantCulture));
            var list = new List<ManagementBaseObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out pid))
                {
                    continue;
                }
                try
                {
                    // stat: "pid (comm) state ppid ... starttime(22nd field, clock ticks after boot) ..."
                    var stat = File.ReadAllText(dir + "/stat");
                    var name = stat.Substring(stat.IndexOf('(') + 1, stat.LastIndexOf(')') - stat.IndexOf('(') - 1);
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    var buffer = new byte[4096];
                    var length = readlink(dir + "/exe", buffer, buffer.Length);
                    var created = boot.AddSeconds(ulong.Parse(fields[19], CultureInfo.InvariantCulture) / 100.0);
                    // Only five of Win32_Process's properties are built, so others such as Name or
                    // CommandLine are null when selected; Caption comes from the comm field in
                    // /proc, which Linux cuts to 15 characters, while Windows gives the full
                    // executable name.
                    list.Add(Obj(Cimv2, "Win32_Process", new[]
                    {
                        Prop("ProcessId", pid),
                        Prop("ParentProcessId", uint.Parse(fields[1], CultureInfo.InvariantCulture)),
                        Prop("Caption", name),
                        Prop("CreationDate", ManagementDateTimeConverter.ToDmtfDateTime(created)),
                        Prop("ExecutablePath", length > 0 ? Encoding.UTF8.GetString(buffer, 0, length) : null),
                    }));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    // The process ended while it was read.
                }
            }
            return list;
        }

        private static List<ManagementBaseObject> LogEvents()
        {
            var list = new List<ManagementBaseObject>();
            foreach (var log in EventLog.GetEventLogs())
            {
                using (log)
                {
                    foreach (EventLogEntry e in log.Entries)
                    {
                        var type = (int)e.EntryType == 0 ? EventLogEntryType.Information : e.EntryType;
                        // Win32_NTLogEvent here lacks properties WMI has, such as ComputerName,
                        // EventType, Category and TimeWritten.
                        list.Add(Obj(Cimv2, "Win32_NTLogEvent", new[]
                        {
                            Prop("Logfile", log.Log),
                            Prop("RecordNumber", (uint)e.Index),
                            Prop("SourceName", e.Source),
                            Prop("EventCode", (ushort)(e.InstanceId & 0xFFFF)),
                            Prop("Type", type == EventLogEntryType.SuccessAudit ? "Audit Success" : type == EventLogEntryType.FailureAudit ? "Audit Failure" : type.ToString()),
                            Prop("Message", e.Message),
                            Prop("InsertionStrings", e.ReplacementStrings),
                            Prop("TimeGenerated", ManagementDateTimeConverter.ToDmtfDateTime(e.TimeGenerated)),
                        }));
                    }
                }
            }
            return list;
        }
    }

    /// <summary>Turns successive snapshots into WMI events: instance creation/modification/deletion, or RegistryValueChangeEvent.</summary>
    internal sealed class EventPoller
    {
        private readonly Func<Dictionary<string, ManagementBaseObject>> _read;
        private readonly Func<string, ManagementBaseObject, ManagementBaseObject, ManagementBaseObject> _make;
        private readonly Func<ManagementBaseObject, bool> _where;
        private Dictionary<string, ManagementBaseObject> _last;

        internal EventPoller(ManagementScope scope, string query)
        {
            var q = Wql.Parse(query);
            var ns = scope.Namespace;
            Interval = q.Within;
            _where = q.Where;
            if (Machine.Eq(q.ClassName, "RegistryValueChangeEvent"))
            {
                string hive, keyPath;
                q.Equalities.TryGetValue("Hive", out hive);
                q.Equalities.TryGetValue("KeyPath", out keyPath);
                var hiveKey = RegistryKey.OpenBaseKey((RegistryHive)Enum.Parse(typeof(RegistryHive), hive.Replace("HKEY_", string.Empty).Replace("_", string.Empty), true), RegistryView.Default);
                _read = () => RegistryValues(hiveKey, keyPath);
                // The event carries only Hive, KeyPath and ValueName, and the query need not name
                // a ValueName; WMI requires RegistryValueChangeEvent queries to give Hive, KeyPath
                // and ValueName.
                _make = (kind, old, now) => Machine.Obj(ns, q.ClassName, new[] { Machine.Prop("Hive", hive), Machine.Prop("KeyPath", keyPath), Machine.Prop("ValueName", (now ?? old)["ValueName"]) });
            }
            else
            {
                if (q.IsaClass == null)
                {
                    throw new NotSupportedException("Event query without 'TargetInstance isa': " + query);
                }
                _read = () => Keyed(Machine.Instances(ns, q.IsaClass));
                // A modification event carries only TargetInstance; WMI's
                // __InstanceModificationEvent also carries PreviousInstance.
                _make = (kind, old, now) => !Machine.Eq(kind, q.ClassName) ? null : Machine.Obj(ns, q.ClassName, new[] { Machine.Prop("TargetInstance", now ?? old) });
            }
            _last = _read();
        }

        internal TimeSpan Interval { get; }

        internal List<ManagementBaseObject> Poll()
        {
            var now = _read();
            var events = new List<ManagementBaseObject>();
            Action<string, ManagementBaseObject, ManagementBaseObject> raise = (kind, old, cur) =>
            {
                var e = _make(kind, old, cur);
                if (e != null && _where(e))
                {
                    events.Add(e);
                }
            };
            foreach (var pair in now)
            {
                ManagementBaseObject old;
                if (!_last.TryGetValue(pair.Key, out old))
                {
                    raise("__InstanceCreationEvent", null, pair.Value);
                }
                else if (Signature(old) != Signature(pair.Value))
                {
                    raise("__InstanceModificationEvent", old, pair.Value);
                }
            }
            foreach (var pair in _last.Where(p => !now.ContainsKey(p.Key)))
            {
                raise("__InstanceDeletionEvent", pair.Value, null);
            }
            _last = now;
            return events;
        }

        /// <summary>Instances by their key properties; classes without a known key by position.</summary>
        private static Dictionary<string, ManagementBaseObject> Keyed(List<ManagementBaseObject> instances)
        {
            var keyed = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < instances.Count; i++)
            {
                var o = instances[i];
                var c = o.ClassPath.ClassName;
                keyed[Machine.Eq(c, "Win32_Service") ? (string)o["Name"]
                      : Machine.Eq(c, "Win32_Process") ? o["ProcessId"].ToString()
                      : Machine.Eq(c, "Win32_NTLogEvent") ? o["Logfile"] + "#" + o["RecordNumber"]
                      : i.ToString(CultureInfo.InvariantCulture)] = o;
            }
            return keyed;
        }

        private static Dictionary<string, ManagementBaseObject> RegistryValues(RegistryKey hive, string keyPath)
        {
            var values = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
            using (var key = hive.OpenSubKey(keyPath))
            {
                foreach (var name in key?.GetValueNames() ?? new string[0])
                {
                    values[name] = Machine.Obj("default", "RegistryValue", new[] { Machine.Prop("ValueName", name), Machine.Prop("Data", key.GetValue(name)) });
                }
            }
            return values;
        }

        private static string Signature(ManagementBaseObject o) =>
            string.Join("\n", o.Properties.Cast<PropertyData>().Select(p => p.Name + "=" + Wql.Text(p.Value)));
    }

    /// <summary>A parsed WQL query; the where clause becomes a predicate over an object.</summary>
    internal sealed class Wql
    {
        private static readonly Regex Dmtf = new Regex(@"^\d{14}\.\d{6}[+-]\d{3}$");
        private List<KeyValuePair<char, string>> _tokens;
        private int _next;

        internal string[] Select;
        internal string ClassName;
        /// <summary>
        /// Without a WITHIN clause, events are polled every second here, while WMI rejects an
        /// intrinsic event query without WITHIN for a class that has no event provider, such as
        /// Win32_Process.
        /// </summary>
        internal TimeSpan Within = TimeSpan.FromSeconds(1);
        internal Func<ManagementBaseObject, bool> Where = o => true;
        internal string IsaClass;
        internal readonly Dictionary<string, string> Equalities = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal static Wql Parse(string query)
        {
            var q = new Wql { _tokens = Tokenize(query) };
            q.Expect("select");
            var names = new List<string>();
            do
            {
                if (!q.Accept("*"))
                {
                    names.Add(q.Take('i'));
                }
            }
            while (q.Accept(","));
            q.Select = names.Count == 0 ? null : names.ToArray();
            q.Expect("from");
            q.ClassName = q.Take('i');
            if (q.Accept("within"))
            {
                q.Within = TimeSpan.FromSeconds(double.Parse(q.Take('n'), CultureInfo.InvariantCulture));
            }
            if (q.Accept("where"))
            {
                q.Where = q.Or();
            }
            if (q._next < q._tokens.Count)
            {
                throw new FormatException("Invalid query: " + query);
            }
            return q;
        }

        internal static string Text(object value) =>
            value is Array a ? string.Join("\0", a.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Tokens: 'i' name, 's' string ('..' or ".." with backslash escapes), 'n' number, 'o' operator.</summary>
        private static List<KeyValuePair<char, string>> Tokenize(string s)
        {
            var tokens = new List<KeyValuePair<char, string>>();
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'' || c == '"')
                {
                    var text = new StringBuilder();
                    for (i++; i < s.Length && s[i] != c; i++)
                    {
                        if (s[i] == '\\' && i + 1 < s.Length)
                        {
                            i++;
                        }
                        text.Append(s[i]);
                    }
                    i++;
                    tokens.Add(new KeyValuePair<char, string>('s', text.ToString()));
                }
                else if (char.IsDigit(c))
                {
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new KeyValuePair<char, string>('n', s.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new KeyValuePair<char, string>('i', s.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    tokens.Add(new KeyValuePair<char, string>('o', c.ToString()));
                }
            }
            return tokens;
        }

        private bool Accept(string word)
        {
            if (_next < _tokens.Count && _tokens[_next].Key != 's' && Machine.Eq(_tokens[_next].Value, word))
            {
                _next++;
                return true;
            }
            return false;
        }

        private void Expect(string word)
        {
            if (!Accept(word))
            {
                throw new FormatException("Invalid query: expected " + word);
            }
        }

        private string Take(char kind)
        {
            if (_next >= _tokens.Count || _tokens[_next].Key != kind)
            {
                throw new FormatException("Invalid query near token " + _next);
            }
            return _tokens[_next++].Value;
        }

        private Func<ManagementBaseObject, bool> Or()
        {
            var left = And();
            while (Accept("or"))
            {
                var a = left;
                var b = And();
                left = o => a(o) || b(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> And()
        {
            var left = Group();
            while (Accept("and"))
            {
                var a = left;
                var b = Group();
                left = o => a(o) && b(o);
            }
            return left;
        }

        private Func<ManagementBaseObject, bool> Group()
        {
            if (Accept("("))
            {
                var inner = Or();
                Expect(")");
                return inner;
            }
            return Comparison();
        }

        private Func<ManagementBaseObject, bool> Comparison()
        {
            var leftToken = _next < _tokens.Count ? _tokens[_next] : default(KeyValuePair<char, string>);
            var left = Operand();
            if (Accept("isa"))
            {
                var className = Take('s');
                IsaClass = IsaClass ?? className;
                return o => left(o) is ManagementBaseObject m && Machine.Eq(m.ClassPath.ClassName, className);
            }
            // Only = and > are supported, and the tokenizer splits <> or >= into single
            // characters, so <, <=, >=, <>, !=, LIKE, IS and NOT fail here although WQL has them.
            var op = Take('o');
            var rightToken = _next < _tokens.Count ? _tokens[_next] : default(KeyValuePair<char, string>);
            var right = Operand();
            if (op == "=" && leftToken.Key == 'i' && rightToken.Key == 's' && !Equalities.ContainsKey(leftToken.Value))
            {
                Equalities[leftToken.Value] = rightToken.Value;
            }
            return o => Test(left(o), right(o), op);
        }

        private Func<ManagementBaseObject, object> Operand()
        {
            if (_next < _tokens.Count && _tokens[_next].Key == 's')
            {
                var text = Take('s');
                return o => text;
            }
            if (_next < _tokens.Count && _tokens[_next].Key == 'n')
            {
                var number = decimal.Parse(Take('n'), CultureInfo.InvariantCulture);
                return o => number;
            }
            var name = Take('i');
            return o => o[name];
        }

        private static bool Test(object a, object b, string op)
        {
            if (a == null || b == null)
            {
                return false;
            }
            int c;
            try
            {
                if (!(a is string) || !(b is string))
                {
                    c = Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
                }
                else if (Dmtf.IsMatch((string)a) && Dmtf.IsMatch((string)b))
                {
                    c = ManagementDateTimeConverter.ToDateTime((string)a).CompareTo(ManagementDateTimeConverter.ToDateTime((string)b));
                }
                else
                {
                    c = string.Compare((string)a, (string)b, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException)
            {
                return false;
            }
            switch (op)
            {
                case "=": return c == 0;
                case ">": return c > 0;
                default: throw new FormatException("Invalid query operator " + op);
            }
        }
    }
}
