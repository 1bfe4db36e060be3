using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Util.Net;
using Xunit;
using static WindowsAgent.Tests.StandInMachine;

namespace WindowsAgent.Tests
{
    public class PollingMonitorTests
    {
        /// <summary>
        /// Spooler (Stopped) and SpoolerHelper (Running) both match Spool%, with Spooler listed
        /// first. W32Time is running.
        /// </summary>
        private const string Services = "<machine>" +
            "<service Name='Spooler' DisplayName='Print Spooler' State='Stopped' StartMode='Auto' Description='Queues print jobs' />" +
            "<service Name='SpoolerHelper' DisplayName='Spooler Helper' State='Running' StartMode='Auto' />" +
            "<service Name='W32Time' DisplayName='Windows Time' State='Running' StartMode='Auto' /></machine>";

        [Fact]
        public void ServiceMonitorBindsTheFirstMatchAndRaisesPastFailSampleCount()
        {
            using (new Polling.Input("WINDOWSHOST_MACHINE", Services))
            using (var monitor = Start("ServiceMonitor", "ServiceName=Spool%", "AlertStatus=Stopped", "RespondOnThresholdOnly=true", "FailSampleCount=1"))
            {
                // With FailSampleCount=1, the first failing run raises nothing.
                monitor.Execute();
                Assert.Equal(0, monitor.AlertCount);
                // By the third run exactly one alert exists. It reports Stopped and carries
                // Spooler's display name in its diagnostics.
                monitor.Execute();
                monitor.Execute();
                var alert = (ServiceStatusMonitorAlert)monitor.AlertsQueue.Single();
                Assert.Equal(ServiceControllerStatus.Stopped, alert.Status);
                Assert.Contains("Print Spooler", alert.Diagnostics);
            }
        }

        [Fact]
        public void ServiceMonitorWithoutThresholdKeepsOneAlertCurrentAndStopsARunningService()
        {
            using (new Polling.Input("WINDOWSHOST_MACHINE", Services))
            using (var monitor = Start("ServiceMonitor", "ServiceName=W32Time", "AlertStatus=Running", "TakeAction=true"))
            {
                // The first run raises for Running and, because TakeAction is on, stops W32Time.
                // The next run still leaves one alert, now reporting Stopped.
                monitor.Execute();
                Assert.Equal(ServiceControllerStatus.Running, ((ServiceStatusMonitorAlert)monitor.AlertsQueue.Single()).Status);
                Assert.Equal(ServiceControllerStatus.Stopped, new ServiceController("W32Time").Status);
                monitor.Execute();
                Assert.Equal(ServiceControllerStatus.Stopped, ((ServiceStatusMonitorAlert)monitor.AlertsQueue.Single()).Status);
            }
        }

        [Theory]
        [InlineData(10, AlertStatus.Resolved)]
        [InlineData(2, AlertStatus.Raised)]
        public void ServiceMonitorStartsAStoppedServiceAndResolvesOnlyAfterAutoResolveMinutes(int raisedMinutesAgo, AlertStatus expected)
        {
            using (new Polling.Input("WINDOWSHOST_MACHINE", Services))
            using (var monitor = Start("ServiceMonitor", "ServiceName=Spooler", "AlertStatus=Stopped", "RespondOnThresholdOnly=true", "TakeAction=true", "AutoResolveMinutes=5"))
            {
                // The alert the monitor raised that long ago: auto-resolve counts from its AutoResolveCheckTime, its raise time.
                var alert = new ServiceStatusMonitorAlert(0, DateTime.UtcNow.AddMinutes(-raisedMinutesAgo), MonitorSchedule.Repeating, 0f, 0, false, false, 5, "Spooler", ServiceControllerStatus.Stopped);
                monitor.AlertsQueue.Add(alert);
                // The first run starts Spooler while the alert stays Raised. The second run
                // resolves it only if 5 minutes have passed since the raise: raised 10 minutes ago
                // resolves, raised 2 minutes ago does not.
                monitor.Execute();
                Assert.Equal(ServiceControllerStatus.Running, new ServiceController("Spooler").Status);
                Assert.Equal(AlertStatus.Raised, alert.AlertStatus);
                monitor.Execute();
                Assert.Equal(expected, alert.AlertStatus);
            }
        }

        // productState: 0x1000 on, low byte 0 up to date; no antivirus product without a state.
        private static string SecurityCenter(int? antivirus, int firewall)
        {
            // Builds one instance of a SecurityCenter2 class with a displayName and a uint32
            // productState.
            Func<string, string, int, string> product = (type, name, state) => "<instance namespace='root\\SecurityCenter2' class='" + type + "'>" +
                "<property name='displayName' value='" + name + "' /><property name='productState' value='" + state + "' type='uint32' /></instance>";
            // The antispyware product is always 0x61000, and the antivirus product is left out
            // when its state is null.
            return "<machine>" + (antivirus == null ? "" : product("AntiVirusProduct", "Contoso AV", antivirus.Value)) + product("AntiSpywareProduct", "Contoso AV", 0x61000) +
                product("FirewallProduct", "Contoso Firewall", firewall) + "</machine>";
        }

        [Fact]
        public void SecurityCenterMonitorRaisesForADisabledFirewallPastFailSampleCount()
        {
            // Enabled also asks for the Windows Firewall COM object, which cannot be made here; the monitor goes on without it.
            using (new Polling.Input("WINDOWSHOST_MACHINE", SecurityCenter(0x61000, 0x60000)))
            using (var monitor = Start("SecurityCenterMonitor", "Enabled=true", "FailSampleCount=1"))
            {
                // Firewall 0x60000 lacks 0x1000 and its low byte is 0, so it is Off_UpToDate. The
                // first run raises nothing because of FailSampleCount=1.
                monitor.Execute();
                Assert.Equal(0, monitor.AlertCount);
                monitor.Execute();
                var alert = (SecurityCenterMonitorAlert)monitor.AlertsQueue.Single();
                Assert.Equal("Contoso Firewall", alert.ProductName);
                Assert.Equal(SecurityCenterStatus.Off_UpToDate, alert.Status);
            }
        }

        [Fact]
        public void SecurityCenterMonitorCountsAnOutOfDateAntivirusAndResolvesAnOldAlertWhenAllIsWell()
        {
            using (var machine = new Polling.Input("WINDOWSHOST_MACHINE", SecurityCenter(0x61010, 0x61000)))
            using (var monitor = Start("SecurityCenterMonitor", "Enabled=true", "AutoResolveMinutes=5"))
            {
                // 0x61010 has 0x1000 set and low byte 0x10, so the antivirus is On_NotUpToDate,
                // and it is raised on the first run because no FailSampleCount is set.
                monitor.Execute();
                Assert.Equal(SecurityCenterStatus.On_NotUpToDate, ((SecurityCenterMonitorAlert)monitor.AlertsQueue.Single()).Status);

                File.WriteAllText(machine.Path, SecurityCenter(0x61000, 0x61000));
                // A new monitor on the healthy machine must resolve a queued alert raised 10
                // minutes ago, past the 5 AutoResolveMinutes.
                using (var healthy = Start("SecurityCenterMonitor", "Enabled=true", "AutoResolveMinutes=5"))
                {
                    var old = new SecurityCenterMonitorAlert(0, DateTime.UtcNow.AddMinutes(-10), MonitorSchedule.Manual, 0f, 0, false, false, 5, "Contoso AV", SecurityCenterStatus.On_NotUpToDate);
                    healthy.AlertsQueue.Add(old);
                    healthy.Execute();
                    Assert.Equal(AlertStatus.Resolved, old.AlertStatus);
                }

                // Once uninstalled, the out-of-date antivirus the first monitor saw no longer counts.
                File.WriteAllText(machine.Path, SecurityCenter(null, 0x61000));
                // The first monitor's alert is swapped for a copy dated 10 minutes back, with the
                // same product and status, so the auto-resolve time has passed. With the antivirus
                // gone, the next run must resolve it.
                var raised = (SecurityCenterMonitorAlert)monitor.AlertsQueue.Dequeue();
                monitor.AlertsQueue.Add(new SecurityCenterMonitorAlert(0, DateTime.UtcNow.AddMinutes(-10), MonitorSchedule.Manual, 0f, 0, false, false, 5, raised.ProductName, raised.Status));
                monitor.Execute();
                Assert.Equal(AlertStatus.Resolved, monitor.AlertsQueue.Single().AlertStatus);
            }
        }

        [Fact]
        public void ESXiCustomMonitorRaisesOneAlertPerAbnormalSensorOfItsType()
        {
            // Section [esx-01] holds one sensor per line as type, name and status. The disk-health
            // type reads only disk lines, so the critical fan is ignored.
            using (var hosts = new Polling.Input("ESXI_HOSTS_FILE", "[esx-01]\ndisk: Disk 0 = Normal\ndisk: Disk 1 = Warning\nfan: Fan 1 = Critical\n"))
            using (var monitor = Start("ESXiCustomMonitor", "MonitorType=CustomEsxiDiskHealth", "DeviceUID=esx-01"))
            {
                // Disk 0 is Normal, so only Disk 1's Warning raises an alert.
                monitor.Execute();
                Assert.Equal("Disk 1", monitor.AlertsQueue.Single().Diagnostics);
                File.WriteAllText(hosts.Path, "[esx-01]\ndisk: Disk 0 = critical\ndisk: Disk 1 = Warning\n");
                // Disk 0 is now critical, in lower case, and also raises. Disk 1's alert stays
                // first, and Disk 0's is added after it.
                monitor.Execute();
                Assert.Equal(new[] { "Disk 1", "Disk 0" }, monitor.AlertsQueue.Select(a => a.Diagnostics));
            }
        }

        [Fact]
        public void ESXiCustomMonitorThrowsForAnUnknownTypeOrHost()
        {
            using (new Polling.Input("ESXI_HOSTS_FILE", "[esx-01]\ndisk: Disk 0 = Warning\n"))
            {
                // 7 is not a valid monitor type, and esx-02 has no section in the file. Both make
                // Execute throw ArgumentException; Start does not.
                using (var monitor = Start("ESXiCustomMonitor", "MonitorType=7", "DeviceUID=esx-01"))
                    Assert.Throws<ArgumentException>(() => monitor.Execute());
                using (var monitor = Start("ESXiCustomMonitor", "MonitorType=CustomEsxiDiskHealth", "DeviceUID=esx-02"))
                    Assert.Throws<ArgumentException>(() => monitor.Execute());
            }
        }
    }

    /// <summary>
    /// xUnit creates one PrinterFixture for all tests in this class, so each test sets the levels
    /// it needs with Write first.
    /// </summary>
    public class SnmpPrinterMonitorTests : IClassFixture<PrinterFixture>
    {
        private readonly PrinterFixture _printer;

        public SnmpPrinterMonitorTests(PrinterFixture printer)
        {
            _printer = printer;
        }

        [Fact]
        public void SnmpPrinterMonitorAlertsBelowThresholdAndResolvesAfterARefill()
        {
            // Marker 1 holds 30 of 200, or 15 %, below ThreshHold 20, so it alerts. Marker 2 holds
            // 80 of 100, or 80 %, so it does not.
            _printer.Write("marker 1 200 30", "marker 2 100 80");
            using (var monitor = Start("SnmpPrinterMonitor", "IpAddress=127.0.0.1", "MacAddress=" + PrinterFixture.Mac, "ThreshHold=20"))
            {
                monitor.Execute();
                var alert = (SnmpPrinterMonitorAlert)monitor.AlertsQueue.Single();
                Assert.Equal(1, alert.MarkerIndex);
                Assert.Equal(15, alert.CurrentLevel);
                // After a refill to 180 of 200, or 90 %, the same alert is resolved and its level
                // updated.
                _printer.Write("marker 1 200 180", "marker 2 100 80");
                monitor.Execute();
                Assert.Equal(AlertStatus.Resolved, alert.AlertStatus);
                Assert.Equal(90, alert.CurrentLevel);
            }
        }

        [Fact]
        public void SnmpPrinterMonitorIgnoresADeviceWithAnotherMac()
        {
            _printer.Write("marker 1 200 30");
            // The lookup returns the fixture's MAC, so the missing alert below comes only from the
            // configured MAC differing.
            Assert.Equal(PrinterFixture.Mac, new NBNS().SendNBNSPacket("127.0.0.1").MacAddress);
            using (var monitor = Start("SnmpPrinterMonitor", "IpAddress=127.0.0.1", "MacAddress=00:1A:2B:3C:4D:5F", "ThreshHold=20"))
            {
                monitor.Execute();
                Assert.Equal(0, monitor.AlertCount);
            }
        }
    }
}
