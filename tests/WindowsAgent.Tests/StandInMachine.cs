// Shared setup of the tests: a stand-in machine file and a Mono event log store in a new temporary folder, named
// through WINDOWSHOST_MACHINE and MONO_EVENTLOG_TYPE, the example host started (extension classes registered in
// TinyIoC), and monitors made from their nodes.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Thread = System.Threading.Thread;
using System.Xml.Linq;
using AlveNix.Cag.Core.Agent;
using Example;
using TinyIoC;

namespace WindowsAgent.Tests
{
    /// <summary>
    /// One per test: a fresh folder, the two environment variables pointing into it, and the
    /// example host started. Dispose sets the variables to null rather than restoring earlier
    /// values, then deletes the folder.
    /// </summary>
    public sealed class StandInMachine : IDisposable
    {
        public StandInMachine()
            : this(null)
        {
        }

        /// <summary>A machine file holding the given elements, or (null) only the computer system.</summary>
        public StandInMachine(string elements)
        {
            // Unique per instance; FullName gives the absolute path.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"))).FullName;
            MachineFile = Path.Combine(Folder, "machine.xml");
            Environment.SetEnvironmentVariable("WINDOWSHOST_MACHINE", MachineFile);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
            // Null gives a machine with just the computer system, with no UserName value and no
            // products.
            if (elements == null)
                Write(null);
            else
                File.WriteAllText(MachineFile, "<machine>" + elements + "</machine>");
            // Started once the variables point at this machine file and this log store.
            Host.Start();
        }

        public string Folder { get; }

        public string MachineFile { get; }

        /// <summary>Writes the machine file: the logged-on user, and products given as "name/id/version".</summary>
        public void Write(string userName, params string[] products)
        {
            // A null value leaves the value attribute out, so the property is present but has no
            // value.
            Func<string, string, XElement> property = (name, value) =>
                new XElement("property", new XAttribute("name", name), value == null ? null : new XAttribute("value", value));
            new XElement("machine",
                new XElement("instance", new XAttribute("class", "Win32_ComputerSystem"), property("Name", "HOST"), property("UserName", userName)),
                products.Select(p => p.Split('/')).Select(p => new XElement("instance", new XAttribute("class", "Win32_Product"),
                    property("Name", p[0]), property("IdentifyingNumber", p[1]), property("Version", p[2]))))
                .Save(MachineFile);
        }

        public static T Resolve<T>() where T : class => TinyIoCContainer.Current.Resolve<T>();

        /// <summary>
        /// Arguments are put into the attributes unescaped, so a quote in one breaks the XML.
        /// </summary>
        public static string Service(string name, string state, string startMode = "Auto") =>
            $"<service Name='{name}' DisplayName='{name} display' State='{state}' StartMode='{startMode}' ProcessId='1448' ServiceType='Own Process' " +
            $"PathName='C:\\Windows\\{name}.exe' Description='{name} description' AcceptStop='True' AcceptPause='False'/>";

        /// <summary>
        /// The bool turns into "True" or "False" through interpolation.
        /// </summary>
        public static string Adapter(string product, string mac, string pnpDeviceId, bool physical) =>
            $"<instance class='Win32_NetworkAdapter'><property name='ProductName' value='{product}'/><property name='MACAddress' value='{mac}'/>" +
            $"<property name='PNPDeviceID' value='{pnpDeviceId}'/><property name='PhysicalAdapter' value='{physical}' type='boolean'/></instance>";

        /// <summary>The monitor made by the host from its node, its MonitorData set from "Name=Value" pairs, initialized.</summary>
        public static Monitor Start(string name, params string[] settings)
        {
            Host.Start();
            var monitor = Host.CreateMonitor(name);
            // Split at the first '=' only, so "A=b=c" sets A to "b=c"; a setting without '='
            // throws at pair[1].
            foreach (var pair in settings.Select(s => s.Split(new[] { '=' }, 2)))
                Host.Set(monitor.MonitorData, pair[0], pair[1]);
            monitor.Initialize(new Hashtable { { "RetryCount", 1 } });
            return monitor;
        }

        public static void Log(string log, string source, EventLogEntryType type, int code, string message)
        {
            if (!System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(source, log);
            System.Diagnostics.EventLog.WriteEntry(source, message, type, code);
        }

        /// <summary>
        /// Checks every 100 ms until the condition holds or the time runs out, then checks once
        /// more, so the result is the condition's last value.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, double seconds)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(100);
            return condition();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDOWSHOST_MACHINE", null);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            Directory.Delete(Folder, true);
        }
    }
}
