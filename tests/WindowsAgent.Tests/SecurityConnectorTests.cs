using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;
using Microsoft.Win32;
using WindowsAgent.EndpointSecurity.KasperskyLab;
using WindowsAgent.EndpointSecurity.Webroot;
using Xunit;
using Wr = AlveNix.Cag.Core.Agent.EndpointSecurity.EndpointSecurityConsts.Webroot;

namespace WindowsAgent.Tests
{
    using EventLog = System.Diagnostics.EventLog;

    /// <summary>Per test: a folder for the stand-ins' files (machine file, Mono's event log, avp state), the processes it started
    /// and the registry keys the connectors read; all removed afterwards.</summary>
    public abstract class SecurityTestBase : IDisposable
    {
        /// <summary>
        /// Vars and m_saved pair up by index, so Dispose can put back each variable's value from
        /// before the test, including null for one that was unset.
        /// </summary>
        private static readonly string[] Vars = { "PATH", "AVP_STATE", "MONO_EVENTLOG_TYPE", "WINDOWSHOST_MACHINE" };
        /// <summary>
        /// Runs as a field initializer, before the constructor body changes any of these variables,
        /// so the values saved are the original ones.
        /// </summary>
        private readonly string[] m_saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
        private readonly List<Process> m_processes = new List<Process>();
        /// <summary>
        /// Unique per test instance: the "N" format gives 32 hex digits with no dashes.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "conn-" + Guid.NewGuid().ToString("N"));

        protected SecurityTestBase()
        {
            // The folder must exist before Machine writes into it.
            Directory.CreateDirectory(Dir);
            Machine("<machine/>");
            Environment.SetEnvironmentVariable("WINDOWSHOST_MACHINE", Path.Combine(Dir, "machine.xml"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "evt"));
            // Started last, once the machine file and the event log variable are in place.
            Example.Host.Start();
        }

        /// <summary>
        /// Replaces the whole file; a test can call it again mid-test, as the Webroot test does to
        /// add the WRSVC service.
        /// </summary>
        protected void Machine(string xml) => File.WriteAllText(Path.Combine(Dir, "machine.xml"), xml);

        protected Process Start(string file, string args)
        {
            // Standard output is redirected so callers can read the child's lines; the Kaspersky
            // constructor reads avp's process id this way.
            var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Recorded so that Dispose stops the process even when the test fails.
            m_processes.Add(process);
            return process;
        }

        private static void Stop(Process process)
        {
            // Kill is sent only while the process still runs; WaitForExit then waits in either
            // case.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        protected static void Set(string key, string name, object value)
        {
            // CreateSubKey opens the key or creates it with any missing parents; SetValue picks
            // the registry kind from the object, so an int becomes a DWORD and a string a string
            // value.
            using (var k = Registry.LocalMachine.CreateSubKey(key))
                k.SetValue(name, value);
        }

        /// <summary>Deletes the key, then its parents while they are left empty.</summary>
        private static void Delete(string key)
        {
            // The false argument makes a missing key no error. Example: for
            // "SOFTWARE\KasperskyLab" the cut is at 8, so the parent "SOFTWARE" is opened and
            // deleted in turn only if it has no subkeys and no values left.
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            var cut = key.LastIndexOf('\\');
            // A key with no backslash has no parent: k stays null and the recursion stops.
            using (var k = cut < 0 ? null : Registry.LocalMachine.OpenSubKey(key.Substring(0, cut)))
                if (k == null || k.SubKeyCount + k.ValueCount > 0)
                    return;
            Delete(key.Substring(0, cut));
        }

        public virtual void Dispose()
        {
            // Processes are stopped first, so nothing started from Dir, such as the WRSA copy, is
            // still running when Dir is removed.
            m_processes.ForEach(Stop);
            // Both Kaspersky roots are listed because the SetupFolders value goes under
            // Wow6432Node on 64-bit systems and directly under SOFTWARE otherwise.
            foreach (var key in new[] { Wr.RegistryRootKey, @"SOFTWARE\KasperskyLab", @"SOFTWARE\Wow6432Node\KasperskyLab", Wr.RegistryServiceKey, EndpointSecurityConsts.RegistryKey })
                Delete(key);
            Directory.Delete(AgentEnvironment.EndpointSecurityPath, true);
            // Restored in the same order Vars was read.
            for (var i = 0; i < Vars.Length; i++)
                Environment.SetEnvironmentVariable(Vars[i], m_saved[i]);
            Directory.Delete(Dir, true);
        }
    }

    public class KasperskyConnectorTests : SecurityTestBase
    {
        private static readonly string AvpFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/Kaspersky"));
        private readonly string m_state;
        private readonly Process m_shell;
        private readonly int m_avp;

        /// <summary>The avp process runs under a shell: Mono names the processes it started itself after their full path.</summary>
        public KasperskyConnectorTests()
        {
            m_state = Path.Combine(Dir, "avp.state");
            File.WriteAllLines(m_state, new[] { "login=KLAdmin", "password=secret", "license=L1", "license=L2" });
            Environment.SetEnvironmentVariable("AVP_STATE", m_state);
            // Putting AvpFolder in front lets the shell resolve "avp.com"; the test at
            // InitializeFindsAvp... removes exactly this prefix again (AvpFolder.Length + 1 for
            // the separator).
            Environment.SetEnvironmentVariable("PATH", AvpFolder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // $! is the id of the background avp job, printed as the shell's first line; wait
            // keeps the shell alive until avp ends, so m_shell exits when avp does.
            m_shell = Start("/bin/sh", "-c \"avp.com --service & echo $!; wait\"");
            // Any text other than a number here makes int.Parse throw and the test's construction
            // fail.
            m_avp = int.Parse(m_shell.StandardOutput.ReadLine(), CultureInfo.InvariantCulture);
        }

        private void StopAvp()
        {
            // Killing avp by its id ends the shell's wait; once the shell has exited, this only
            // waits. It runs from a test and again from Dispose, where the second call finds the
            // shell already exited.
            if (!m_shell.HasExited)
                Process.GetProcessById(m_avp).Kill();
            m_shell.WaitForExit();
        }

        public override void Dispose()
        {
            // avp goes first; base.Dispose then finds m_shell exited and only waits for it.
            StopAvp();
            base.Dispose();
        }

        private static ISecurityConnectorFull Connect()
        {
            var connector = new KasperskySecurityFactory().MakeConnector();
            // Initialize must succeed, or the test fails here before any command is tried.
            Assert.Equal(ConnectorReturnCode.Success, connector.Initialize(EndpointSecuritySoftware.Kaspersky));
            // "secret" matches the password in the state file; the connector keeps it for later
            // commands. The returned code is not checked here.
            connector.ChangePassword("secret", null);
            return connector;
        }

        /// <summary>
        /// Lines of the state file that start with the name and "=", in file order. Example: right
        /// after setup, State("license") gives "license=L1" and "license=L2".
        /// </summary>
        private string[] State(string name) => File.ReadAllLines(m_state).Where(l => l.StartsWith(name + "=", StringComparison.Ordinal)).ToArray();

        private static void Event(EventLogEntryType type, params string[] lines)
        {
            // The "avp" source is registered in the "Kaspersky Event Log" only once; later entries
            // reuse it. The entries land in the Mono store under Dir.
            if (!EventLog.SourceExists("avp"))
                EventLog.CreateEventSource("avp", "Kaspersky Event Log");
            // The lines are joined with \n into one message, in the "Key: value" form the
            // connector's parser is given in these tests.
            EventLog.WriteEntry("avp", string.Join("\n", lines), type);
        }

        [Fact]
        public void FactoryMakesInstallerConnectorAndPolicyCreator()
        {
            var factory = new KasperskySecurityFactory();
            // The installer reports success even with a null argument.
            Assert.Equal(InstallReturnCode.InstallationSuccess, factory.MakeInstaller().InstallConnector(null).ReturnCode);
            Assert.IsType<KasperskyCommandLinePolicyCreator>(factory.MakePolicyCreator());
            using (var connector = factory.MakeConnector())
                Assert.Equal(ConnectorReturnCode.Success, connector.Initialize(EndpointSecuritySoftware.Kaspersky));
        }

        [Fact]
        public void InitializeFindsAvpOnPathOrInTheSetupFolders()
        {
            // Removes AvpFolder and its separator from PATH, so avp.com cannot be found there.
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH").Substring(AvpFolder.Length + 1));
            using (var connector = new KasperskySecurityFactory().MakeConnector())
                Assert.Equal(ConnectorReturnCode.ReturnErrorProductInstallationNotFound, connector.Initialize(EndpointSecuritySoftware.Kaspersky));

            Set((Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + @"KasperskyLab\SetupFolders", "KES", AvpFolder);
            using (var connector = Connect())
                Assert.Equal(ConnectorReturnCode.Success, connector.DeleteLicense(null));
            // DeleteLicense(null) removed every licence from the state.
            Assert.Empty(State("license"));
        }

        [Fact]
        public void ChangePasswordRefusesEmptyAndWrongPasswordsAndTakesExitCode3AsMatch()
        {
            using (var connector = Connect())
            {
                // An empty password is refused before avp is asked.
                Assert.Equal("The password is empty string.", Assert.Throws<ConnectorException>(() => connector.ChangePassword("", null)).Message);
                Assert.Equal("Password don't match the password from Kaspersky.", Assert.Throws<ConnectorException>(() => connector.ChangePassword("wrong", null)).Message);
                // A refused password is not kept: commands still log on with the one that matched.
                Assert.Equal(ConnectorReturnCode.Success, connector.DeleteLicense(new SecurityProductLicense { Key = "L1" }));
                Assert.Equal(ConnectorReturnCode.Success, connector.ChangePassword("secret", null));
            }
        }

        [Fact]
        public void DeleteLicenseRemovesOneOrAllAndReportsAvpsMessage()
        {
            using (var connector = Connect())
            {
                // Deleting L1 leaves only L2 in the state.
                Assert.Equal(ConnectorReturnCode.Success, connector.DeleteLicense(new SecurityProductLicense { Key = "L1" }));
                Assert.Equal(new[] { "license=L2" }, State("license"));
                // A second delete of L1 makes avp fail; the exception message begins with avp's
                // own text.
                var error = Assert.Throws<ConnectorException>(() => connector.DeleteLicense(new SecurityProductLicense { Key = "L1" }));
                Assert.StartsWith("Error: the licence L1 is not installed.", error.Message);
                // A null licence deletes all remaining licences.
                Assert.Equal(ConnectorReturnCode.Success, connector.DeleteLicense(null));
                Assert.Empty(State("license"));
            }
        }

        [Fact]
        public void SetLicenseFailsWhenActivationIsRefusedUnlessTheRegistryReportsAValidLicence()
        {
            var license = new SecurityProductLicense { Id = "3", Key = "L3" };
            using (var connector = Connect())
            {
                // avp refuses activation: the message carries avp's text and ends with its exit
                // code, 5.
                var error = Assert.Throws<ConnectorException>(() => connector.SetLicense(license));
                Assert.Contains("activation refused", error.Message);
                Assert.EndsWith("ExitCode=5", error.Message);
                Assert.Empty(State("license"));

                // With isLicenseValidOrGrace set to 1, SetLicense succeeds even though avp still
                // refuses, as the state keeps no licence line.
                Set(EndpointSecurityConsts.Kaspersky.LicenseInfoKey, "isLicenseValidOrGrace", 1);
                Assert.Equal(ConnectorReturnCode.Success, connector.SetLicense(license));
                Assert.Empty(State("license"));
            }
        }

        [Fact]
        public void PutAppSettingsImportsThemAsAConfigFile()
        {
            var settings = new ConfigObject();
            // The value key "Scan.Level" reaches the state as the line "setting.Scan.Level=high",
            // as checked at the end of this test.
            settings.Values["Scan.Level"] = new StringValue("high");
            using (var connector = Connect())
                Assert.Equal(ConnectorReturnCode.Success, connector.PutAppSettings(settings));
            Assert.Equal(new[] { "setting.Scan.Level=high" }, State("setting.Scan.Level"));
        }

        [Fact]
        public void AppStatusReportsRunningLicenceAndRestartWarningFromTheEventLog()
        {
            // Neither entry counts as a restart warning: the first has another event type, the
            // second is an Information entry.
            Event(EventLogEntryType.Warning, "Event type: Object detected", "Object: /home/u/a.exe");
            Event(EventLogEntryType.Information, "Event type: Computer restart required", @"Result\Description: not a warning");
            using (var connector = Connect())
            {
                var status = connector.GetAppStatus();
                Assert.Equal(AppState.Running, status.State);
                // No licence is reported until the registry marks it valid.
                Assert.Null(status.License);
                Assert.False(status.RebootInfo.RebootRequired);

                // A Warning entry with this event type sets RebootRequired, and its
                // "Result\Description" text becomes ReasonMsg.
                Event(EventLogEntryType.Warning, "Event type: Computer restart required", @"Result\Description: Restart to finish the update");
                Set(EndpointSecurityConsts.Kaspersky.LicenseInfoKey, "isLicenseValidOrGrace", 1);
                status = connector.GetAppStatus();
                Assert.NotNull(status.License);
                Assert.True(status.RebootInfo.RebootRequired);
                Assert.Equal("Restart to finish the update", status.RebootInfo.ReasonMsg);
            }
        }

        [Fact]
        public void StoredItemsFollowTheEventLog()
        {
            // Two detected objects; the current items follow the order of these entries.
            Event(EventLogEntryType.Warning, "Event type: Object detected", @"Result\Name: EICAR", "Object: /home/u/eicar.com");
            Event(EventLogEntryType.Warning, "Event type: Object detected", @"Result\Name: Agent", "Object: /home/u/a.exe");
            using (var connector = Connect())
            {
                // Up to ten items from index 0 of the given container, reduced to their restore
                // paths.
                Func<StoredItemContainer, string[]> paths = c => connector.GetStoredItems(c, 0, 10).Select(i => i.RestorePath).ToArray();
                Assert.Equal(new[] { "/home/u/eicar.com", "/home/u/a.exe" }, paths(StoredItemContainer.Current));

                // Quarantining one object and disinfecting the other empties the current list; the
                // connector picks this up within 10 seconds, polled by WaitFor.
                Event(EventLogEntryType.Warning, "Event type: Object quarantined", @"Result\Name: Agent", "Object: /home/u/a.exe");
                Event(EventLogEntryType.Warning, "Event type: Object disinfected", "Object: /home/u/eicar.com");
                Assert.True(StandInMachine.WaitFor(() => paths(StoredItemContainer.Current).Length == 0, 10));
                // Only the quarantined object appears under Quarantine, and the None container
                // stays empty.
                Assert.Equal("Agent", connector.GetStoredItems(StoredItemContainer.Quarantine, 0, 10).Single().Name);
                Assert.Empty(connector.GetStoredItems(StoredItemContainer.None, 0, 10));
            }
        }

        [Fact]
        public void WithoutTheAvpProcessTheAppIsStoppedAndCommandsFail()
        {
            using (var connector = Connect())
            {
                // Once avp is gone, status reads Stopped and commands throw before changing
                // anything.
                StopAvp();
                Assert.Equal(AppState.Stopped, connector.GetAppStatus().State);
                Assert.Equal("The Kaspersky process is not running.", Assert.Throws<ConnectorException>(() => connector.DeleteLicense(null)).Message);
            }
            // Both licences are still in the state, so the failed DeleteLicense(null) removed
            // nothing.
            Assert.Equal(2, State("license").Length);
        }
    }

    public class WebrootConnectorTests : SecurityTestBase
    {
        /// <summary>
        /// Order matches the expected values checked in EachCommandWritesItsActionValue:
        /// FileScanNow, sixth, takes the scan target path, the others take 1.
        /// </summary>
        private static readonly string[] ActionNames = { "UpdateNow", "DeepScanNow", "FullScanNow", "RunCleanupNow", "VerifyAuthenticityNow", "FileScanNow", "EnableProtectionNow" };

        public WebrootConnectorTests()
        {
            // Points at Dir/WRSA.exe; the test that needs a running program copies one there as
            // WRSA.
            Set(Wr.RegistryRootKey, "InstallDir", Path.Combine(Dir, "WRSA.exe"));
        }

        private static WebrootConnector Connect()
        {
            var connector = new WebrootConnector();
            // The Webroot connector reports ReturnSuccess, where the Kaspersky one reports
            // Success.
            Assert.Equal(ConnectorReturnCode.ReturnSuccess, connector.Initialize(EndpointSecuritySoftware.Webroot));
            return connector;
        }

        private static object Action(string name)
        {
            // Null when the actions key or the value does not exist, which is how tests see that
            // no action was written.
            using (var key = Registry.LocalMachine.OpenSubKey(Wr.RegistryActionsKey))
                return key?.GetValue(name);
        }

        [Fact]
        public void InitializeFindsTheInstallPathAndFillsTheCommands()
        {
            // One command per EndpointSecurityCommandType value, in the enum's order.
            using (var connector = Connect())
                Assert.Equal(Enum.GetValues(typeof(EndpointSecurityCommandType)), connector.Commands.Select(c => c.CommandType).ToArray());

            // Without InstallDir: the WRSVC service's image path, once the service exists.
            Registry.LocalMachine.DeleteSubKeyTree(Wr.RegistryRootKey);
            // The image path is quoted and followed by "-service".
            Set(Wr.RegistryServiceKey, "ImagePath", "\"" + Path.Combine(Dir, "WRSA.exe") + "\" -service");
            // With only the image path and no WRSVC service in the machine file, the installation
            // is not found.
            using (var connector = new WebrootConnector())
                Assert.Equal(ConnectorReturnCode.ReturnErrorProductInstallationNotFound, connector.Initialize(EndpointSecuritySoftware.Webroot));
            // Once the machine file lists WRSVC, Initialize succeeds through the service's image
            // path.
            Machine("<machine><service Name=\"WRSVC\"/></machine>");
            Connect().Dispose();
        }

        [Fact]
        public void AppStatusNeedsTheRunningProgramForActive()
        {
            Set(Wr.RegistryStatusKey, "IsExpired", 0);
            // Seconds since the Unix epoch; the test expects 2030-01-01 00:00 UTC from it.
            Set(Wr.RegistryStatusKey, "ExpirationDate", 1893456000);
            // AttentionRequired = 1 is reported as a required reboot whose reason is the value's
            // name.
            Set(Wr.RegistryStatusKey, "AttentionRequired", 1);
            Set(Wr.RegistryStatusKey, "ProtectionEnabled", 1);
            using (var connector = Connect())
            {
                var status = connector.GetAppStatus();
                // ProtectionEnabled is 1, but no WRSA process runs yet, so the state is Inactive
                // rather than Active.
                Assert.Equal(AppState.Inactive, status.State);
                Assert.Equal(new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc), status.License.ExpirationDate.ToUniversalTime());
                Assert.True(status.RebootInfo.RebootRequired);
                Assert.Equal("AttentionRequired", status.RebootInfo.ReasonMsg);

                // A copy of /bin/sleep named WRSA, run for 30 seconds, is the running program that
                // the status looks for.
                File.Copy("/bin/sleep", Path.Combine(Dir, "WRSA"));
                Start(Path.Combine(Dir, "WRSA"), "30");
                Assert.True(StandInMachine.WaitFor(() => connector.GetAppStatus().State == AppState.Active, 10));
                Set(Wr.RegistryStatusKey, "IsExpired", 1);
                // An expired licence is reported with DateTime.MinValue as its expiration date.
                Assert.Equal(DateTime.MinValue, connector.GetAppStatus().License.ExpirationDate);
            }
        }

        [Fact]
        public void AppStatisticsReadTheStatusValues()
        {
            Set(Wr.RegistryStatusKey, "Infected", 1);
            Set(Wr.RegistryStatusKey, "SKU", "SA-Business");
            // The test expects 2025-12-06 05:46:40 UTC from these seconds.
            Set(Wr.RegistryStatusKey, "LastScan", 1765000000);
            Set(Wr.RegistryStatusKey, "LastQuickScan", 1765000000);
            Set(Wr.RegistryStatusKey, "LastQuickScanDuration", 95);
            Set(Wr.RegistryStatusKey, "LatestThreat", "/home/u/run.exe|W32.Worm");
            using (var connector = Connect())
            {
                var stats = (WebrootStatistics)connector.GetAppStatistics();
                Assert.Equal(1, stats.Infected);
                // ActiveThreats was not set and reads as 0.
                Assert.Equal(0, stats.ActiveThreats);
                Assert.Equal("SA-Business", stats.Values["SKU"].ToString());
                Assert.Equal(new DateTime(2025, 12, 6, 5, 46, 40, DateTimeKind.Utc), ((DateTimeValue)stats.Values["LastScan"]).Value.ToUniversalTime());
                // Each kind of scan: its time as a date, its duration as a number.
                Assert.Equal(new DateTime(2025, 12, 6, 5, 46, 40, DateTimeKind.Utc), Assert.IsType<DateTimeValue>(stats.Values["LastQuickScan"]).Value.ToUniversalTime());
                Assert.Equal(95, Assert.IsType<IntValue>(stats.Values["LastQuickScanDuration"]).Value);
                // Only the path before '|' is kept; the threat name after it is dropped.
                Assert.Equal("/home/u/run.exe", stats.Values["LatestThreat"].ToString());
            }
        }

        [Fact]
        public void StoredItemsAreActiveThreatsAndHistoryFilesStillPresentOrTheWholeHistoryInQuarantine()
        {
            var found = Path.Combine(Dir, "found.exe");
            // found.exe and pack.zip exist on disk; gone.exe does not.
            File.WriteAllText(found, "x");
            File.WriteAllText(Path.Combine(Dir, "pack.zip"), "x");
            Set(Wr.RegistryActiveThreatsKey, "Count", 1);
            Set(Wr.RegistryActiveThreatsKey, "1", "/home/u/run.exe|W32.Worm");
            Set(Wr.RegistryHistoryThreatsKey, "Count", 3);
            Set(Wr.RegistryHistoryThreatsKey, "1", found + "|W32.Trojan");
            Set(Wr.RegistryHistoryThreatsKey, "2", Path.Combine(Dir, "pack.zip/inner.exe") + "|W32.Dropper");
            Set(Wr.RegistryHistoryThreatsKey, "3", "/home/u/gone.exe|W32.Adware");
            using (var connector = Connect())
            {
                // Current items only while the status reports threats.
                Assert.Empty(connector.GetStoredItems(StoredItemContainer.Current, 0, 10));
                Set(Wr.RegistryStatusKey, "ActiveThreats", 1);
                // The active threat, then the history entries whose file is still there:
                // found.exe, and inner.exe because pack.zip exists; gone.exe is left out.
                Assert.Equal(new[] { "/home/u/run.exe", found, Path.Combine(Dir, "pack.zip/inner.exe") },
                    connector.GetStoredItems(StoredItemContainer.Current, 0, 10).Select(i => i.RestorePath));
                var quarantine = connector.GetStoredItems(StoredItemContainer.Quarantine, 0, 10).ToList();
                // Quarantine holds all three history entries, named by the part after '|', each
                // marked Removed.
                Assert.Equal(new[] { "W32.Trojan", "W32.Dropper", "W32.Adware" }, quarantine.Select(i => i.Name));
                Assert.All(quarantine, i => Assert.Equal(StoredItemStatus.Removed, i.Status));
            }
        }

        [Fact]
        public void AppSettingsAskForAnUpdateOnlyFiveMinutesAfterInstallation()
        {
            using (var connector = Connect())
            {
                // Installed just now: PutAppSettings succeeds but asks for no update.
                Set(EndpointSecurityConsts.RegistryKey, "InstallDate", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                Assert.Equal(ConnectorReturnCode.ReturnSuccess, connector.PutAppSettings(new ConfigObject()));
                Assert.Null(Action("UpdateNow"));
                // Installed six minutes ago, past the five-minute mark, so UpdateNow is set to 1.
                Set(EndpointSecurityConsts.RegistryKey, "InstallDate", DateTime.Now.AddMinutes(-6).ToString("o", CultureInfo.InvariantCulture));
                Assert.Equal(ConnectorReturnCode.ReturnSuccess, connector.PutAppSettings(new ConfigObject()));
                Assert.Equal(1, Action("UpdateNow"));
                Assert.Equal(ConnectorReturnCode.ReturnSuccess, connector.PutTaskSettings(new ConfigObject()));
                // Task settings are accepted, and reading them back gives no values.
                Assert.Empty(connector.GetTaskSettings("scan").Values);
            }
        }

        [Fact]
        public void EachCommandWritesItsActionValue()
        {
            using (var connector = Connect())
            {
                connector.Commands.Single(c => c.CommandType == EndpointSecurityCommandType.FileScanNow).Execute(new SecurityCommandContext(), new Hashtable());
                // Without "target.scan", FileScanNow writes nothing.
                Assert.Null(Action("FileScanNow"));
                foreach (var command in connector.Commands)
                    command.Execute(new SecurityCommandContext(), new Hashtable { { "target.scan", "/home/u/x.exe" } });
                // Every action value holds 1, except FileScanNow, which holds the target path.
                Assert.Equal(new object[] { 1, 1, 1, 1, 1, "/home/u/x.exe", 1 }, ActionNames.Select(Action));
            }
        }

        [Fact]
        public void AChangeOfActiveThreatsOrInfectedRaisesEventsCallback()
        {
            Set(Wr.RegistryStatusKey, "ActiveThreats", 0);
            Set(Wr.RegistryStatusKey, "Infected", 0);
            using (var connector = Connect())
            {
                var events = 0;
                // The callback runs on another thread, hence Interlocked.
                connector.EventsCallback += (sender, e) => Interlocked.Increment(ref events);
                Set(Wr.RegistryStatusKey, "ProtectionEnabled", 1);
                // Gives the watcher time to notice the ProtectionEnabled change; it must raise no
                // event.
                Thread.Sleep(2500);
                Assert.Equal(0, events);
                Set(Wr.RegistryStatusKey, "ActiveThreats", 2);
                // Each change of ActiveThreats or Infected raises exactly one event.
                Assert.True(StandInMachine.WaitFor(() => events == 1, 10));
                Set(Wr.RegistryStatusKey, "Infected", 1);
                Assert.True(StandInMachine.WaitFor(() => events == 2, 10));
            }
        }
    }
}
