// Setup of the extension-point job tests: a stand-in machine file and a Mono event log store in a temp folder, named
// by the environment the stand-ins read, and the example host started (extension classes registered in TinyIoC).
using System;
using System.IO;
using Example;
using TinyIoC;

namespace WindowsAgent.Tests
{
    public sealed class StandInMachine : IDisposable
    {
        public StandInMachine(string elements)
        {
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ext-" + Guid.NewGuid().ToString("N"))).FullName;
            MachineFile = Path.Combine(Folder, "machine.xml");
            File.WriteAllText(MachineFile, "<machine>" + elements + "</machine>");
            Environment.SetEnvironmentVariable("WINDOWSHOST_MACHINE", MachineFile);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "evt"));
            Host.Start();
        }

        public string Folder { get; }

        public string MachineFile { get; }

        public static T Resolve<T>() where T : class => TinyIoCContainer.Current.Resolve<T>();

        public static string Service(string name, string state, string startMode = "Auto") =>
            $"<service Name='{name}' DisplayName='{name} display' State='{state}' StartMode='{startMode}' ProcessId='1448' ServiceType='Own Process' " +
            $"PathName='C:\\Windows\\{name}.exe' Description='{name} description' AcceptStop='True' AcceptPause='False'/>";

        public static string Adapter(string product, string mac, string pnpDeviceId, bool physical) =>
            $"<instance class='Win32_NetworkAdapter'><property name='ProductName' value='{product}'/><property name='MACAddress' value='{mac}'/>" +
            $"<property name='PNPDeviceID' value='{pnpDeviceId}'/><property name='PhysicalAdapter' value='{physical}' type='boolean'/></instance>";

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WINDOWSHOST_MACHINE", null);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            Directory.Delete(Folder, true);
        }
    }
}
