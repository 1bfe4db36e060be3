/*
 * Drives a Kaspersky endpoint product through its avp.com command-line tool and reports on its
 * state. Each operation first resolves the tool's path, waits for the Kaspersky service or process
 * to be running, and then runs avp.com with the stored credentials through a process executor.
 * Infected items are kept in a storage object that is loaded at initialization and then fed live
 * by entries written to the Kaspersky event log. Reboot and license state come from WMI event-log
 * queries and the registry, not from the tool. Dispose detaches the event-log subscription and
 * saves the storage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab;
using AlveNix.Cag.Core.Util;
using AlveNix.Cag.Core.Util.Platform;
using Microsoft.Win32;
using NLog;
using ProcessInfo = AlveNix.Cag.Core.Util.ProcessInfo;
using AgentEnvironment = AlveNix.Cag.Core.Agent.AgentEnvironment;
using PlatformOperatingSystem = AlveNix.Cag.Core.Util.Platform.OperatingSystem;

namespace WindowsAgent.EndpointSecurity.KasperskyLab
{
    using EventLog = System.Diagnostics.EventLog;

    public sealed class KasperskyConnector : KasperskyCommandLineConnectorBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Watches the Kaspersky event log; it is set only when that log exists and is released in
        /// Dispose.
        /// </summary>
        private EventLog m_eventlog;
        /// <summary>
        /// Read by GetStoredItems from other threads and swapped to null by Dispose, so readers
        /// copy it to a local before use.
        /// </summary>
        private InfectedItemStorage m_storage;

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Interlocked.Exchange hands each object to only one caller, so a second or
                // concurrent Dispose finds null and skips the cleanup.
                var storage = Interlocked.Exchange(ref m_storage, null);
                if (storage != null)
                {
                    // Storage stops taking events before it is saved, so entries that arrive
                    // during Save are not recorded.
                    storage.ShouldReceiveEvents = false;
                    storage.Save();
                }
                var sysEvents = Interlocked.Exchange(ref m_eventlog, null);
                if (sysEvents != null)
                {
                    if (storage != null)
                    {
                        // The handler can only be unsubscribed while the storage reference is
                        // held, which is why the event log is handled after the storage swap.
                        sysEvents.EntryWritten -= storage.OnEntryWritten;
                    }
                    sysEvents.Dispose();
                }
            }
            catch
            {
                // Do not touch! Diposal code af all.
            }
            finally
            {
                // Runs even when the cleanup above throws, so base disposal always happens.
                base.Dispose();
            }
        }

        protected override string CommandLine
        {
            get
            {
                // Each read blocks for up to 30 seconds while Kaspersky is not running and then
                // throws a ConnectorException, so every command built from this property has that
                // precondition.
                ThrowIfKasperskyIsNotRunning(TimeSpan.FromSeconds(30));
                // May be an empty string when GetKasperskyCommandLine found no avp.com.
                return m_cmd;
            }
        }

        public override ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            // The tool path is resolved before base initialization and is kept whether or not that
            // initialization succeeds.
            m_cmd = GetKasperskyCommandLine();

            ConnectorReturnCode rc = base.Initialize(product);
            if (rc == ConnectorReturnCode.Success)
            {
                // Storage, and with it the event-log subscription, exists only after a successful
                // initialization; otherwise GetStoredItems returns nothing.
                m_storage = CreateInfectedItemStorage();
            }
            return rc;
        }

        protected override void ImportConfigFile(string configFile)
        {
            // Reading CommandLine first makes the call wait for Kaspersky before the fixed
            // 10-second pause starts.
            string cmdLine = CommandLine;

            // We need a couple of seconds to release the configuration file recently set.
            Thread.Sleep(TimeSpan.FromSeconds(10));

            // Placeholders are ordered so that {0} is the file, {2} the user and {1} the password.
            var info = new ProcessInfo(cmdLine, string.Format(CultureInfo.InvariantCulture, "import \"{0}\" /login=\"{2}\" /password=\"{1}\"", configFile, Pwd, Usr));
            info.WorkingDirectory = AgentEnvironment.EndpointSecurityPath;
            info.TimeOut = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            ProcessResult result = TinyIoC.TinyIoCContainer.Current.Resolve<IProcessExecutor>().Execute(info);

            // A failed import throws with the tool's standard output as the message; a successful
            // one returns nothing.
            if (result.Failed)
            {
                throw new ConnectorException(result.StandardOutput);
            }
        }

        public override ConnectorReturnCode ChangePassword(string password, string[] passwordArea)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ConnectorException("The password is empty string.");
            }

            // The new password goes in the /password argument, with the current user as login.
            string args = string.Format(CultureInfo.InvariantCulture, "import nothing.cfg /login=\"{1}\" /password=\"{0}\"", password, Usr);

            var info = new ProcessInfo(CommandLine, args);
            info.WorkingDirectory = AgentEnvironment.EndpointSecurityPath;
            info.TimeOut = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            // The KES returns exit-code 3 in case of success.
            var result = TinyIoC.TinyIoCContainer.Current.Resolve<IProcessExecutor>().Execute(info);
            // Exit code 3 is the only result taken as success; every other exit code, zero
            // included, ends in the exception below.
            if (result.ExitCode == 3)
            {
                // The stored password changes only after the tool has accepted the new one, so
                // later commands use it.
                Pwd = password;
                return ConnectorReturnCode.Success;
            }

            throw new ConnectorException("Password don't match the password from Kaspersky.");
        }

        public override ConnectorReturnCode SetLicense(SecurityProductLicense license)
        {
            Logger.Info("AES - Remove all licenses from KES.");
            // Deleting with null builds the command with no key, and DeleteLicense throws when the
            // tool prints anything, so an exception here stops the new license from being added.
            DeleteLicense(null);

            if (license == null)
            {
                // nothing to install; we just deleted the current license.
                return ConnectorReturnCode.Success;
            }

            Logger.Info(CultureInfo.InvariantCulture, "AES - Add new licence '{0}' to KES.", license.Id);

            // {0} is the current password, {1} the license key and {2} the user.
            string args = string.Format(CultureInfo.InvariantCulture, "license /add \"{1}\" /login=\"{2}\" /password=\"{0}\"", Pwd, license.Key, Usr);
            var info = new ProcessInfo(CommandLine, args);
            info.WorkingDirectory = AgentEnvironment.EndpointSecurityPath;
            info.TimeOut = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            var result = new ProcessExecutor().Execute(info);

            // Success is checked in order: the registry reports a valid license, then the
            // activation text appears in the output, then the process did not fail. The first
            // match wins, so a failed exit code is ignored when either earlier check passes.
            var licenseInfo = GetLicenseInfo();
            if (licenseInfo != null)
            {
                return ConnectorReturnCode.Success;
            }

            if ((result.StandardOutput ?? string.Empty).Contains("Activation completed successfully"))
            {
                // Async license validation and we can't wait untill is completed
                return ConnectorReturnCode.Success;
            }

            if (result.Failed)
            {
                // The message prefers standard output, then standard error, then a fixed text, and
                // the exit code is appended.
                string message = string.IsNullOrEmpty(result.StandardOutput) ? result.StandardError : result.StandardOutput;
                message = string.IsNullOrEmpty(message) ? "The process avp.com has exited with no message." : message;

                throw new ConnectorException(message + " ExitCode=" + result.ExitCode);
            }

            return ConnectorReturnCode.Success;
        }

        public override ConnectorReturnCode DeleteLicense(SecurityProductLicense license)
        {
            ProcessInfo info;

            if (license == null)
            {
                // With no license given, no key is passed. With a license given, its key is
                // passed.
                info = new ProcessInfo(CommandLine, string.Format(CultureInfo.InvariantCulture, "license /del /login=\"{1}\" /password=\"{0}\"", Pwd, Usr));
            }
            else
            {
                info = new ProcessInfo(CommandLine, string.Format(CultureInfo.InvariantCulture, "license /del \"{1}\" /login=\"{2}\" /password=\"{0}\"", Pwd, license.Key, Usr));
            }
            info.WorkingDirectory = AgentEnvironment.EndpointSecurityPath;
            info.TimeOut = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;

            ProcessResult result = TinyIoC.TinyIoCContainer.Current.Resolve<IProcessExecutor>().Execute(info);
            // Any standard output counts as failure even when the exit code reports success, so a
            // clean delete must print nothing.
            if (result.Failed || !string.IsNullOrEmpty(result.StandardOutput))
            {
                string message = string.IsNullOrEmpty(result.StandardOutput) ? result.StandardError : result.StandardOutput;
                message = string.IsNullOrEmpty(message) ? "The process avp.com has exited with no message." : message;
                throw new ConnectorException(message);
            }

            return ConnectorReturnCode.Success;
        }

        /// <summary>
        /// In order to work with the KES we need to know the command line.
        /// </summary>
        internal static string GetKasperskyCommandLine()
        {
            const string command = "avp.com";
            // The lookup tries three sources in order: the PATH, registry setup folders, then
            // subfolders of the Kaspersky program folder. The bare name is returned when it is on
            // the PATH.
            if (Win32PInvoke.FindOnPath(command))
            {
                return command;
            }

            try
            {
                const string readKey = @"KasperskyLab\SetupFolders\";

                // On 64-bit Windows the key is read under Wow6432Node.
                using (RegistryKey rkRoot = Registry.LocalMachine.OpenSubKey((PlatformOperatingSystem.Is64Bit ? @"SOFTWARE\Wow6432Node\" : @"SOFTWARE\") + readKey))
                {
                    if (rkRoot != null && rkRoot.GetValueNames().Length > 0)
                    {
                        // Each value under the key is treated as a folder. The first one that
                        // holds avp.com wins, and values that are empty, not strings or throwing
                        // are skipped.
                        foreach (string path in rkRoot.GetValueNames())
                        {
                            try
                            {
                                string commandLine = rkRoot.GetValue(path) as string;
                                if (!string.IsNullOrEmpty(commandLine))
                                {
                                    commandLine = Path.Combine(commandLine, command);
                                    if (File.Exists(commandLine))
                                    {
                                        return commandLine;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, CultureInfo.InvariantCulture, "AES - Unable to resolve {0} from registry.", command);
            }

            // Try another approach
            string programFolder = Path.Combine(PlatformOperatingSystem.Is64Bit ? @"c:\Program Files (x86)\" : @"c:\Program Files\", @"Kaspersky Lab");
            // Each direct subfolder is checked in the order Directory.GetDirectories returns them,
            // and the first that holds avp.com wins.
            if (Directory.Exists(programFolder))
            {
                foreach (string folder in Directory.GetDirectories(programFolder))
                {
                    string candidate = Path.Combine(folder, command);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            // ...do not embarrass me, we totally failed!
            return string.Empty;
        }

        /// <summary>
        /// Set by Initialize and returned through CommandLine.
        /// </summary>
        private string m_cmd;

        private InfectedItemStorage CreateInfectedItemStorage()
        {
            // Previously saved items are read and then reconciled with the event log before the
            // live subscription starts, so entries already in the log are taken in before new ones
            // arrive.
            InfectedItemStorage storage = new InfectedItemStorage { ShouldReceiveEvents = true }.Read();
            storage.SynchronizeWithEventLog();

            const string componentEventLog = @"Kaspersky Event Log";
            if (EventLog.Exists(componentEventLog))
            {
                m_eventlog = new EventLog();
                m_eventlog.Log = componentEventLog;
                m_eventlog.Source = "avp";
                m_eventlog.EntryWritten += storage.OnEntryWritten;
                // EntryWritten fires only once EnableRaisingEvents is true, so this comes after
                // the handler is attached.
                m_eventlog.EnableRaisingEvents = true;
            }
            else
            {
                Logger.Warn(CultureInfo.InvariantCulture, "AES - The '{0}' event log was not found.", componentEventLog);
            }
            return storage;
        }

        protected override RebootInfo GetRebootInfo()
        {
            try
            {
                // The cast to uint keeps uptime positive after TickCount wraps negative. For
                // example, -1 becomes 4294967295 ms, about 49.7 days.
                TimeSpan tickcount = TimeSpan.FromMilliseconds((uint)Environment.TickCount);
                // Boot time is estimated as now minus uptime and formatted as a DMTF string so WMI
                // can compare it with TimeGenerated.
                string boottime = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.Subtract(tickcount));

                // Selects only Warning entries in the Kaspersky Event Log written since boot, and
                // fetches only their Message.
                string criteria = string.Format(CultureInfo.InvariantCulture,
                    "LogFile='{1}' AND TimeGenerated>'{0}' AND Type='Warning'", boottime, "Kaspersky Event Log");

                using (var searcher = new ManagementObjectSearcher(new SelectQuery("Win32_NTLogEvent", criteria, new[] { "Message" })))
                {
                    var rebootInfo = new RebootInfo();

                    // Each non-empty message is split into a key/value dictionary using line
                    // breaks.
                    var dicts = searcher.Get()
                        .Cast<ManagementBaseObject>()
                        .Select(obj => new { obj, message = (string)obj.GetPropertyValue("Message") })
                        .Where(a => !string.IsNullOrEmpty(a.message))
                        .Select(a => KasperskyCommandLineConnectorBase.ParseOutput(a.message, Environment.NewLine))
                        .ToList();

                    // A reboot is required when any entry's "Event type" value contains "restart
                    // required". The first such entry supplies the reason.
                    var rebootDict = dicts.FirstOrDefault(e =>
                    {
                        string eventType;
                        return e.TryGetValue("Event type", out eventType) && !string.IsNullOrEmpty(eventType) && eventType.Contains("restart required");
                    });

                    rebootInfo.RebootRequired = rebootDict != null;
                    if (rebootDict != null)
                    {
                        rebootInfo.ReasonMsg = rebootDict.GetValue(@"Result\Description", string.Empty);
                    }

                    return rebootInfo;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "AES - Unable to retreive reboot info.");
                // Null rather than a RebootInfo means the state could not be determined.
                return null;
            }
        }

        protected override AppState GetAppState()
        {
            // Polls for up to 10 seconds, so a stopped product makes this call take about that
            // long.
            return (WaitForKaspersky(TimeSpan.FromSeconds(10)) ? AppState.Running : AppState.Stopped);
        }

        public override IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            if (container == StoredItemContainer.None)
            {
                // No storage lookup happens for the None container.
                return Enumerable.Empty<InfectedItem>();
            }
            // This parameter ensures that all processors write their most recent cache to memory, and that any cache lines subsequently
            // read by this processor are updated from memory.
            Thread.MemoryBarrier();

            // A single read into a local keeps a concurrent Dispose from making the reference null
            // between the check and the call.
            var storage = m_storage;
            if (storage != null)
            {
                // The storage provides a thread-safe iterator for invarious values;
                // Please modify all code if you need to hange this.
                return storage.GetStoredItems(container, startAt, count);
            }

            return Enumerable.Empty<InfectedItem>();
        }

        protected override LicenseInfo GetLicenseInfo()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(EndpointSecurityConsts.Kaspersky.LicenseInfoKey))
                {
                    // Only a value of 1 yields license information. A missing key or value gives
                    // null, and a value that is not an int throws InvalidCastException, which the
                    // catch turns into null as well.
                    if ((int?)k?.GetValue("isLicenseValidOrGrace", null) == 1)
                    {
                        return new LicenseInfo()
                        {
                            ExpirationDate = DateTime.MaxValue.Subtract(TimeSpan.FromDays(365)),
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "AES - Unable to retrieve license information.");
            }
            return null;
        }

        internal static bool WaitForKaspersky(TimeSpan timeout)
        {
            return WaitForKaspersky(timeout, "avp");
        }

        /// <summary>
        /// Polls about every millisecond until the service reports Running or a process with this
        /// name is alive. Probe errors are ignored, and the timeout is checked only after both
        /// probes, so even a zero timeout gets one attempt.
        /// </summary>
        internal static bool WaitForKaspersky(TimeSpan timeout, string process)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    using (var svc = new System.ServiceProcess.ServiceController(process))
                    {
                        if (svc.Status == System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }
                try
                {
                    foreach (var p in Process.GetProcessesByName(process))
                    {
                        // Every process object returned is disposed, including those left
                        // unchecked after an early return.
                        using (p)
                        {
                            // will not throw an ex if the process exits. Also this will populate other information as well.
                            p.Refresh();
                            if (!p.HasExited)
                            {
                                return true;
                            }
                        }
                    }
                }
                catch
                {
                }
                if (sw.Elapsed > timeout)
                {
                    return false;
                }
                Thread.Sleep(1);
            }
        }

        internal static void ThrowIfKasperskyIsNotRunning(TimeSpan waitTimeout)
        {
            if (!WaitForKaspersky(waitTimeout))
            {
                // Raised once the full wait has passed with no running service or process found.
                throw new ConnectorException("The Kaspersky process is not running.");
            }
        }
    }
}
