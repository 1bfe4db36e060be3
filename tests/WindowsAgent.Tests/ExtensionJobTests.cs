/*
 * Exercises the agent's extension-point services: event logs, NIC filters, process and service
 * support, VNC setup and network queries. They run against a StandInMachine built from strings
 * that Adapter and Service produce, mostly obtained through Resolve for the interface under test.
 * Some tests also touch the real host: /proc for parent ids and child processes, the host's
 * network interfaces, a TCP listener on VncService.ListenPort, and HKLM keys, each undone in a
 * finally block. The VNC tests hinge on timing, because Setup polls the port; whether a listener
 * is open, or opens later from a timer, decides if Setup returns or throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Util.Net;
using Microsoft.Win32;
using Xunit;
using static WindowsAgent.Tests.StandInMachine;

namespace WindowsAgent.Tests
{
    public class ExtensionJobTests
    {
        /// <summary>
        /// Written with colons, the form Adapter takes. It is compared with dashes because
        /// BitConverter.ToString joins the bytes with '-'.
        /// </summary>
        private const string IntelMac = "3C:52:82:11:22:33";

        [Fact]
        public void EventLogListsLogsWithEntryCounts()
        {
            using (new StandInMachine(string.Empty))
            {
                // Two sources are registered, one in Application and one in Security, then two
                // entries go to Application and one to Security.
                System.Diagnostics.EventLog.CreateEventSource("ExtApp", "Application");
                System.Diagnostics.EventLog.CreateEventSource("ExtSec", "Security");
                System.Diagnostics.EventLog.WriteEntry("ExtApp", "started", EventLogEntryType.Information);
                System.Diagnostics.EventLog.WriteEntry("ExtApp", "disk almost full", EventLogEntryType.Warning);
                System.Diagnostics.EventLog.WriteEntry("ExtSec", "logon", EventLogEntryType.SuccessAudit);

                // Ordering by name keeps the comparison independent of enumeration order. Count
                // must equal the number of entries written, and FilteredCount stays 0.
                var logs = Resolve<IEventLog>().GetEventLogs().OrderBy(l => l.Name).Select(l => $"{l.Name} {l.DisplayName} {l.Count} {l.FilteredCount}");

                Assert.Equal(new[] { "Application Application 2 0", "Security Security 1 0" }, logs);
            }
        }

        [Fact]
        public void EventLogLevelsMapAsWritten()
        {
            // Enum.GetValues returns the members in order of their values, so the expected strings
            // follow that order. Each string gives a member's image index, EventLogEntryType name
            // and display text.
            var mapped = Enum.GetValues(typeof(CagEventLogEntryLevel)).Cast<CagEventLogEntryLevel>()
                .Select(l => $"{l.AsImageIndex()} {l.AsSystemEventLog()} {l.AsString()}");

            Assert.Equal(new[]
            {
                "2 Error Error", "1 Warning Warning", "0 Information Information", "3 SuccessAudit SuccessAudit",
                "4 FailureAudit FailureAudit", "2 Error Critical", "0 Information Information", "2 Error Critical", "0 Error Invalid Level"
            }, mapped);
        }

        [Fact]
        public void NicFiltersPickThePciAdapterWhoseMacIsUnique()
        {
            // There are three adapters: a loopback under ROOT with the flag false, a VMware PCI
            // adapter and an Intel PCI adapter. Both filters must pick the Intel one.
            using (new StandInMachine(Adapter("Loopback", "02:00:4C:4F:4F:50", @"ROOT\NET\0000", false) +
                                      Adapter("VMware VMnet1", "00:50:56:C0:00:01", @"PCI\VEN_15AD\1", true) +
                                      Adapter("Intel I219-LM", IntelMac, @"PCI\VEN_8086\3", true)))
            {
                Assert.Equal(IntelMac.Replace(':', '-'), BitConverter.ToString(Resolve<INicFilter>().Filter().MacAddress));
                Assert.Equal("Intel I219-LM", new NicFilter().Filter().Name);
            }
        }

        [Fact]
        public void Win32NicFilterFallsBackToTheFirstPhysicalEthernetAdapter()
        {
            // One of this machine's Ethernet adapters, listed in WMI as a USB adapter (not PCI).
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            // Without a 6-byte Ethernet adapter on the host, a fixed MAC is used. Otherwise the
            // real MAC is turned from dashes into the colon form Adapter takes.
            var mac = nic == null ? "00:1A:2B:3C:4D:5E" : BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':');

            using (new StandInMachine(Adapter("USB GbE", mac, @"USB\VID_0BDA\1", true)))
            {
                // NicFilter finds no PCI adapter and returns null. The resolved filter must return
                // an adapter whose PnpDeviceId equals the host interface's Id, or null when there
                // is no such interface, which makes both sides null.
                Assert.Null(new NicFilter().Filter());
                Assert.Equal(nic?.Id, Resolve<INicFilter>().Filter()?.PnpDeviceId);
            }
            // A software (ROOT) or non-physical adapter's MAC is not a physical one.
            using (new StandInMachine(Adapter("Soft", mac, @"ROOT\NET\0001", true) + Adapter("Virtual", mac, @"VMBUS\1", false)))
            {
                // Neither adapter counts, so even the resolved filter returns null.
                Assert.Null(Resolve<INicFilter>().Filter());
            }
        }

        [Fact]
        public void ProcessSupportListsLiveProcessesAndServicesWithWmiDetails()
        {
            using (new StandInMachine(Service("Spooler", "Running")))
            {
                var process = Resolve<IProcess>();
                var all = process.GetAllProcesses().ToList();

                // The current process must appear as a plain entry, not a ServiceInfoData, and its
                // Path must point to an existing file.
                var self = all.Single(p => p.Id == Process.GetCurrentProcess().Id && !(p is ServiceInfoData));
                Assert.True(File.Exists(self.Path));
                var spooler = Assert.IsType<ServiceInfoData>(all.Single(p => p is ServiceInfoData));
                // Spooler's values come from its Service entry and are listed in the order of the
                // interpolation below.
                Assert.Equal("1448 Spooler Spooler display Running Own Process Auto C:\\Windows\\Spooler.exe Spooler description True False",
                    $"{spooler.Id} {spooler.ServiceName} {spooler.DisplayName} {spooler.Status} {spooler.ServiceType} {spooler.StartType} {spooler.Path} {spooler.Description} {spooler.CanStop} {spooler.CanPauseAndContinue}");
                // GetCredentialSupport must return something that implements IAltProcess.
                Assert.IsAssignableFrom<IAltProcess>(process.GetCredentialSupport());
            }
        }

        [Fact]
        public void ParentProcessIdComesFromWmiAndAnUnknownProcessThrows()
        {
            using (new StandInMachine(string.Empty))
            {
                var process = Resolve<IProcess>();
                // Splitting on ')' skips the command name in parentheses. The remainder starts
                // with a space, so index 2 is the parent id: "42 (dotnet) S 7 ..." gives " S 7
                // ...", then "", "S", "7", so the parent is 7.
                var parent = File.ReadAllText("/proc/self/stat").Split(')')[1].Split(' ')[2];

                Assert.Equal(parent, process.GetParentProcessId(Process.GetCurrentProcess().Id).ToString());
                // int.MaxValue serves as an id no process has, and the exception message includes
                // that id.
                Assert.Equal("Process with Id:2147483647 not found.", Assert.Throws<Exception>(() => process.GetParentProcessId(int.MaxValue)).Message);
            }
        }

        [Fact]
        public void KillChildrenKillsEveryChildStartedAfterTheProcess()
        {
            using (new StandInMachine(string.Empty))
            using (var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 0.3; sleep 30 & sleep 30; wait\"") { UseShellExecute = false }))
            {
                try
                {
                    // The shell's two children 'sleep 30' start 0.3 s after the shell.
                    Assert.True(SpinWait.SpinUntil(() =>
                    {
                        try
                        {
                            // The children file lists child pids separated by spaces, and cmdline
                            // ends each argument with NUL, so "sleep\030\0" is sleep 30. Requiring
                            // two such children skips the moment when sleep 0.3 is still running.
                            // An IOException, which is raised when a child's file vanishes
                            // mid-read, counts as not ready yet.
                            var children = File.ReadAllText($"/proc/{shell.Id}/task/{shell.Id}/children").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            return children.Length == 2 && children.All(c => File.ReadAllText($"/proc/{c}/cmdline") == "sleep\030\0");
                        }
                        catch (IOException) { return false; }
                    }, 5000));

                    // KillChildren, given the shell's id, must kill both sleeps for the shell to
                    // end.
                    Resolve<IProcess>().KillChildren(shell.Id);

                    // The shell goes on once both its children are killed, and ends.
                    Assert.True(shell.WaitForExit(5000));
                }
                finally
                {
                    // The shell is killed if it is still running, so a failed assertion leaves no
                    // process behind.
                    if (!shell.HasExited)
                        shell.Kill();
                }
            }
        }

        [Fact]
        public void WmiServiceProcessGivesOneServiceAndThrowsForAnUnknownName()
        {
            using (new StandInMachine(Service("Spooler", "Running")))
            {
                var service = new WmiServiceProcess("Spooler");
                Assert.Equal("Spooler display C:\\Windows\\Spooler.exe Own Process Auto 1448 Spooler description",
                    $"{service.DisplayName} {service.PathName} {service.ServiceType} {service.StartType} {service.ProcessId} {service.Description}");
                // An unknown name makes the constructor itself throw, with the name at the end of
                // the message.
                Assert.Equal("WmiServiceProcess no service with name - Nope", Assert.Throws<ApplicationException>(() => new WmiServiceProcess("Nope")).Message);
            }
        }

        [Fact]
        public void VncSetupOnAListeningPortSetsSoftwareSasGeneration()
        {
            // The 64-bit branch on a 64-bit system, not the Wow6432Node copy the system does not read.
            const string key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
            var parts = key.Split('\\');
            // The key Windows has; here the shallowest missing part is made and removed afterwards.
            var made = Enumerable.Range(1, parts.Length).Select(n => string.Join("\\", parts.Take(n)))
                .FirstOrDefault(p => { using (var k = Registry.LocalMachine.OpenSubKey(p)) return k == null; });
            // made is computed before this CreateSubKey as the first prefix, from SOFTWARE down,
            // that does not open. For example, if SOFTWARE\Microsoft exists but its Windows child
            // does not, made is SOFTWARE\Microsoft\Windows. It is null when every level exists.
            Registry.LocalMachine.CreateSubKey(key).Dispose();
            // The port is already listening before Setup runs.
            var listener = new TcpListener(IPAddress.Loopback, VncService.ListenPort);
            listener.Start();
            try
            {
                using (new StandInMachine(Service("uvnc_service", "Stopped")))
                {
                    var before = DateTime.Now;
                    // Setup must record a start request at or after this moment, leave the service
                    // Stopped and write SoftwareSASGeneration.
                    Resolve<ISetupVnc>().Setup();

                    Assert.True(VncService.LastStartRequest >= before);
                    Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("uvnc_service").Status);
                    // Assert.Equal compares 3 with the boxed registry value, so this holds only
                    // when the value is stored as an int, not as a string.
                    using (var k = Registry.LocalMachine.OpenSubKey(key))
                        Assert.Equal(3, k.GetValue("SoftwareSASGeneration"));
                }
            }
            finally
            {
                listener.Stop();
                // Deleting from made down removes every level this test created. When every level
                // already existed, only the value is removed.
                if (made != null)
                    Registry.LocalMachine.DeleteSubKeyTree(made);
                else
                    using (var k = Registry.LocalMachine.OpenSubKey(key, true))
                        k.DeleteValue("SoftwareSASGeneration", false);
            }
        }

        [Fact]
        public void VncSetupStartsTheServiceAndWaitsForItsPortAndStopVncStopsOnlyWhatItStarted()
        {
            // Declared outside the using blocks so that finally can stop the listener whichever
            // block opened it.
            TcpListener listener = null;
            try
            {
                // The port opens between the ninth and the last of the ten checks, one per second.
                using (new StandInMachine(Service("uvnc_service", "Stopped")))
                using (var timer = new Timer(_ => { listener = new TcpListener(IPAddress.Loopback, VncService.ListenPort); listener.Start(); }, null, 9500, Timeout.Infinite))
                {
                    // The timer fires once, 9.5 s in, and opens the listener while Setup is still
                    // checking. Setup returning, with the listener set, shows that a late check
                    // saw the port.
                    Resolve<ISetupVnc>().Setup();

                    Assert.NotNull(listener);
                    Assert.Equal(ServiceControllerStatus.Running, new ServiceController("uvnc_service").Status);
                    // After Setup has started a stopped service, RunningFromManual is true, and
                    // StopVnc stops that service again.
                    Assert.True(VncService.RunningFromManual);
                    Resolve<ISetupVnc>().StopVnc();
                    Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("uvnc_service").Status);
                }
                // A service that was already running is left running.
                using (new StandInMachine(Service("uvnc_service", "Running")))
                {
                    // The first block's listener is still open, so this Setup finds the port at
                    // once. The service, already running beforehand, stays running after StopVnc.
                    Resolve<ISetupVnc>().Setup();
                    Resolve<ISetupVnc>().StopVnc();
                    Assert.Equal(ServiceControllerStatus.Running, new ServiceController("uvnc_service").Status);
                }
            }
            finally
            {
                // listener is null if the timer never fired.
                listener?.Stop();
            }
        }

        [Fact]
        public void VncSetupThrowsWhenTheServiceCannotStartOrThePortNeverComes()
        {
            using (new StandInMachine(Service("uvnc_service", "Stopped", "Disabled")))
            {
                // With a Disabled start mode the start fails, and Setup throws this message.
                Assert.Equal("The VNC service on the remote machine could not be started", Assert.Throws<ApplicationException>(() => Resolve<ISetupVnc>().Setup()).Message);
            }
            // The port is awaited for 10 seconds.
            using (new StandInMachine(Service("uvnc_service", "Stopped")))
            {
                // No listener is open here, so Setup throws PortNotReady once its wait ends.
                Assert.Equal(VncService.PortNotReady, Assert.Throws<ApplicationException>(() => Resolve<ISetupVnc>().Setup()).Message);
            }
        }

        [Fact]
        public void VncServiceStopsAndKillsWinvncOnlyOnceStopped()
        {
            using (var machine = new StandInMachine(Service("uvnc_service", "Running")))
            {
                // A copy of sleep named winvnc puts a process with that name in the machine's
                // folder, ready to be killed.
                File.Copy("/bin/sleep", Path.Combine(machine.Folder, "winvnc"));
                using (var winvnc = Process.Start(Path.Combine(machine.Folder, "winvnc"), "30"))
                {
                    try
                    {
                        Assert.True(VncService.Installed());
                        // The service is still running, so winvnc must still be alive after 300
                        // ms.
                        VncService.KillAllInstancesIfServiceStopped();
                        Assert.False(winvnc.WaitForExit(300));

                        VncService.StopService();
                        Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("uvnc_service").Status);
                        Assert.False(VncService.RunningFromManual);
                        // After StopService the service is Stopped and RunningFromManual is false,
                        // so now winvnc must end within 3 s.
                        VncService.KillAllInstancesIfServiceStopped();
                        Assert.True(winvnc.WaitForExit(3000));
                    }
                    finally
                    {
                        // winvnc is killed if it is still alive, so a failed assertion leaves no
                        // process behind.
                        if (!winvnc.HasExited)
                            winvnc.Kill();
                    }
                }
            }
            using (new StandInMachine(Service("Spooler", "Running")))
            {
                // Installed is false when the only service is Spooler.
                Assert.False(VncService.Installed());
            }
        }

        [Fact]
        public void WindowsNetworkReadsTheMachinesInterfaces()
        {
            using (new StandInMachine(string.Empty))
            {
                var network = Resolve<INetwork>();
                foreach (var address in network.GetAllNetworkInterfaceIpAddresses())
                {
                    var mask = network.GetSubnetMask(address);
                    // The network address must be the interface address ANDed with its mask.
                    Assert.Equal(new IPAddress(address.ToUInt32(false) & mask.ToUInt32(false)), network.GetNetworkAddress(address, mask));
                    Assert.Contains(network.GetNetworkConnectionType(address), new[] { NetworkInterfaceType.Ethernet, NetworkInterfaceType.Wireless80211 });
                }
                // An address no interface holds has no mask and no connection type.
                Assert.Null(network.GetSubnetMask(IPAddress.Parse("198.51.100.7")));
                Assert.Equal(NetworkInterfaceType.Unknown, network.GetNetworkConnectionType(IPAddress.Parse("198.51.100.7")));
                Assert.Equal("10.20.16.0", network.GetNetworkAddress(IPAddress.Parse("10.20.30.40"), IPAddress.Parse("255.255.240.0")).ToString());
            }
        }

        [Fact]
        public void DetectNetworkHostOSTypeRecordsAHostThatAnswers()
        {
            var result = new System.Collections.Generic.Dictionary<string, string>();
            // The loopback address answers, so it becomes the only key recorded; its value is not
            // checked.
            WindowsNetwork.DetectNetworkHostOSType("127.0.0.1", 500, 4, result);
            Assert.Equal(new[] { "127.0.0.1" }, result.Keys);
        }
    }
}
