/*
 * Checks the agent's event-driven monitors end to end. Each test opens a StandInMachine and starts
 * a monitor by name with Key=Value settings through Start. It then changes registry values,
 * machine entries or event log entries and asserts on the alerts the monitor has queued. Monitors
 * react on their own, so every test that does not call WatcherEventArrived directly polls with
 * WaitFor or sleeps before it requires an exact alert count. HKLM keys the tests write are cleaned
 * up in finally blocks, and a key is deleted whole only when the test found it missing at the
 * start.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Microsoft.Win32;
using TinyIoC;
using Xunit;
using static WindowsAgent.Tests.StandInMachine;

namespace WindowsAgent.Tests
{
    public class EventMonitorTests
    {
        /// <summary>
        /// The custom-field values Custom1 and Custom3 are written under this HKLM key, and the
        /// first test checks that the registry monitor removes every Custom value from it after
        /// reading them.
        /// </summary>
        private const string AlveNixKey = @"SOFTWARE\AlveNix";
        /// <summary>
        /// This is the uninstall entry for the product whose id is {V}, matching the Viewer entry
        /// the software test writes into the machine.
        /// </summary>
        private const string ViewerKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{V}";

        /// <summary>
        /// CreateSubKey opens the key for writing and creates it if it is absent, so this works
        /// whether or not the key existed before the test.
        /// </summary>
        private static void SetCustom(string name, string value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(AlveNixKey))
                key.SetValue(name, value);
        }

        [Fact]
        public void CustomFieldsAreReportedTenSecondsAfterAChange()
        {
            using (new StandInMachine())
            {
                // This is recorded before SetCustom creates the key, so cleanup removes the whole
                // key only when this test made it.
                var fresh = Registry.LocalMachine.OpenSubKey(AlveNixKey) == null;
                SetCustom("Custom1", "alpha");
                using (var fields = Start("CustomFieldsMonitor"))
                using (var registry = Start("RegistryMonitor"))
                {
                    try
                    {
                        // The fields monitor runs once while only Custom1 is set. The single alert
                        // asserted below must still carry both values.
                        fields.Execute();
                        // An alert the host has not collected yet: the registry monitor's scan updates it, queueing no other.
                        registry.AlertsQueue.Add(new CustomFieldsAlert(DateTime.Now, new string[5]));
                        // Custom3 is written only after both monitors are running.
                        SetCustom("Custom3", "gamma");

                        // Exactly one alert must appear within the wait. Its five fields hold
                        // Custom1 at index 0 and Custom3 at index 2. string.Join renders the null
                        // slots as empty, which gives "alpha,,gamma,,".
                        Assert.True(WaitFor(() => fields.AlertCount == 1, 12));
                        Assert.Equal("alpha,,gamma,,", string.Join(",", ((CustomFieldsAlert)fields.AlertsQueue.Single()).Fields));
                        // This waits until the hand-added alert has its first field filled. Single
                        // then proves the registry monitor updated that alert rather than queueing
                        // a second one.
                        Assert.True(WaitFor(() => ((CustomFieldsAlert)registry.AlertsQueue.Peek()).Fields[0] != null, 4));
                        Assert.Equal("alpha,,gamma,,", string.Join(",", ((CustomFieldsAlert)registry.AlertsQueue.Single()).Fields));
                        // The registry monitor deletes what it has read.
                        using (var key = Registry.LocalMachine.OpenSubKey(AlveNixKey))
                            Assert.DoesNotContain(key.GetValueNames(), n => n.StartsWith("Custom", StringComparison.Ordinal));
                    }
                    finally
                    {
                        // The key is opened writable for cleanup. DeleteValue with false does not
                        // throw when the registry monitor has already removed the value, as the
                        // assertion above expects.
                        using (var key = Registry.LocalMachine.OpenSubKey(AlveNixKey, true))
                        {
                            key.DeleteValue("Custom1", false);
                            key.DeleteValue("Custom3", false);
                        }
                        // DeleteSubKeyTree with false does not throw if the key is already gone.
                        if (fresh)
                            Registry.LocalMachine.DeleteSubKeyTree(AlveNixKey, false);
                    }
                }
            }
        }

        [Fact]
        public void SoftwareInstalledUnderTheUninstallKeyRaisesOneAlert()
        {
            using (var machine = new StandInMachine())
            {
                // Before the monitor starts, the product list holds only Editor. As the asserted
                // alert text shows, each entry reads name/id/version.
                machine.Write(null, "Editor/{E}/1.0");
                // If SOFTWARE\Microsoft is absent, the later CreateSubKey makes the whole chain,
                // so cleanup deletes from SOFTWARE\Microsoft down instead of just the Viewer key.
                var fresh = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft") == null;
                using (var monitor = Start("SoftwareMonitor", "Status=Install,Remove,Change"))
                {
                    try
                    {
                        // Viewer is added both to the machine's product list and as an uninstall
                        // key below. These two changes together must yield a single alert.
                        machine.Write(null, "Editor/{E}/1.0", "Viewer/{V}/3.1");
                        using (var key = Registry.LocalMachine.CreateSubKey(ViewerKey))
                            key.SetValue("DisplayName", "Viewer");

                        Assert.True(WaitFor(() => monitor.AlertCount > 0, 5));
                        // After the first alert the test waits 1.5 s more, so that any late
                        // duplicate is already queued before Single checks the count.
                        Thread.Sleep(1500);
                        var alert = (SoftwareMonitorAlert)monitor.AlertsQueue.Single();
                        Assert.Equal("Install Viewer 3.1", alert.Status + " " + alert.ProductName + " " + alert.ProductVersion);
                    }
                    finally
                    {
                        Registry.LocalMachine.DeleteSubKeyTree(fresh ? @"SOFTWARE\Microsoft" : ViewerKey, false);
                    }
                }
            }
        }

        [Fact]
        public void SoftwareChangesOfWatchedProductsAlertOncePerProductAndKind()
        {
            using (var machine = new StandInMachine())
            {
                machine.Write(null, "Editor/{E}/1.0", "Viewer/{V}/3.1", "Game/{G}/0.9");
                // The ProductName pattern is lower case, yet Editor and Viewer still alert, so the
                // match ignores case.
                using (var monitor = (SoftwareMonitor)Start("SoftwareMonitor", "Status=Install,Remove,Change", "ProductName=^(editor|viewer)$"))
                {
                    // Viewer removed, Editor and Game (not watched) changed; then Viewer back, and removed again.
                    machine.Write(null, "Editor/{E}/2.0", "Game/{G}/1.0");
                    // WatcherEventArrived is called by hand, so each rescan runs synchronously and
                    // in a known order.
                    monitor.WatcherEventArrived(null, EventArgs.Empty);
                    machine.Write(null, "Editor/{E}/2.0", "Viewer/{V}/3.1", "Game/{G}/1.0");
                    monitor.WatcherEventArrived(null, EventArgs.Empty);
                    machine.Write(null, "Editor/{E}/2.0", "Game/{G}/1.0");
                    monitor.WatcherEventArrived(null, EventArgs.Empty);
                    // An entry without a name is not watched.
                    System.IO.File.WriteAllText(machine.MachineFile, System.IO.File.ReadAllText(machine.MachineFile).Replace("<property name=\"Name\" value=\"Game\" />", ""));
                    monitor.WatcherEventArrived(null, EventArgs.Empty);

                    // The first scan gives Remove Viewer 3.1 and Change Editor from 1.0 to 2.0,
                    // while Game is ignored. The second gives Install Viewer 3.1. The third
                    // removes Viewer again, but a Remove for Viewer is already queued, so nothing
                    // is added; the nameless Game adds nothing either. Install and Remove carry no
                    // previous version, hence their trailing space.
                    Assert.Equal(new[] { "Remove Viewer 3.1 ", "Change Editor 2.0 1.0", "Install Viewer 3.1 " },
                        monitor.AlertsQueue.Cast<SoftwareMonitorAlert>().Select(a => a.Status + " " + a.ProductName + " " + a.ProductVersion + " " + a.PrevProductVersion));
                }
            }
        }

        [Fact]
        public void EventLogEntryMatchingLogSourceCodeTypeAndDescriptionRaisesAnAlert()
        {
            using (new StandInMachine())
            using (var monitor = Start("EventLogMonitor", "LogName=application", "Source=my%", @"EventCode=^100\d$", "EventType=error", "Description=quota"))
            {
                // Only this entry passes every filter. Each of the next five fails exactly one:
                // OtherApp fails the source, 2001 the code pattern, Warning the type, "disk is
                // fine" the description, and the System log the log name, even though MySystemApp
                // would match my%.
                Log("Application", "MyApp", EventLogEntryType.Error, 1001, "disk quota exceeded on D:");
                Log("Application", "OtherApp", EventLogEntryType.Error, 1001, "disk quota exceeded");
                Log("Application", "MyApp", EventLogEntryType.Error, 2001, "disk quota exceeded");
                Log("Application", "MyApp", EventLogEntryType.Warning, 1002, "disk quota exceeded");
                Log("Application", "MyApp", EventLogEntryType.Error, 1003, "disk is fine");
                Log("System", "MySystemApp", EventLogEntryType.Error, 1004, "disk quota exceeded");

                // Sleeping first lets Single show that no second alert arrived within 2.5 s.
                Thread.Sleep(2500);
                var alert = (EventLogMonitorAlert)monitor.AlertsQueue.Single();
                Assert.Equal("Application MyApp 1001 Error disk quota exceeded on D:",
                    string.Join(" ", alert.LogName, alert.Source, alert.EventCode, alert.EventType, alert.Description));
            }
        }

        [Fact]
        public void EventLogMonitorWithoutCodeTypeOrDescriptionRaisesNothing()
        {
            using (new StandInMachine())
            {
                // A monitor removed earlier leaves the watcher that all event log monitors share running.
                Start("EventLogMonitor", "LogName=Setup").Dispose();
                // inst_ller must match Installer, since withText alerts on that entry: the
                // underscore stands for one character and case is ignored.
                using (var sourceOnly = Start("EventLogMonitor", "LogName=Setup", "Source=inst_ller"))
                using (var withText = Start("EventLogMonitor", "LogName=Setup", "Source=inst_ller", "Description=^update"))
                {
                    // Only withText has a description filter, and ^update matches "Update 5
                    // installed" regardless of case. sourceOnly, which filters by source alone,
                    // must stay empty.
                    Log("Setup", "Installer", EventLogEntryType.Information, 7, "Update 5 installed");

                    Assert.True(WaitFor(() => withText.AlertCount == 1, 3));
                    Assert.Empty(sourceOnly.AlertsQueue);
                }
            }
        }

        /// <summary>
        /// Records the last user name it is told about, so the test can read it.
        /// </summary>
        private sealed class AgentProcess : IMellalioProcess
        {
            public string User;

            public void UserChanged(string userName)
            {
                User = userName;
            }
        }

        [Fact]
        public void ChangeOfLoggedOnUserRaisesOneAlertAndTellsTheAgentProcess()
        {
            using (var machine = new StandInMachine())
            {
                var process = new AgentProcess();
                // This is registered in the process-wide TinyIoC container before the monitor
                // starts. The assertions below show that the monitor passes the new user to it.
                TinyIoCContainer.Current.Register<IMellalioProcess>(process);
                // Alice is already logged on at start. Single below shows that no alert is raised
                // for her.
                machine.Write(@"HOST\alice");
                using (var monitor = Start("LastLoggedInUserMonitor", "RespondOnThresholdOnly=true"))
                {
                    machine.Write(@"HOST\bob");

                    // Once the process has been told, both it and the one queued alert must name
                    // bob.
                    Assert.True(WaitFor(() => process.User != null, 5));
                    Assert.Equal(@"HOST\bob", process.User);
                    Assert.Equal(@"HOST\bob", ((LastLoggedInUserAlert)monitor.AlertsQueue.Single()).UserName);
                }
            }
        }
    }
}
