/*
 * Connects the agent to an endpoint security product by reading and writing values under the local
 * machine registry: status values, threat lists under active and history keys, and actions
 * requested by writing named values under an actions key. Initialize must run first. It resolves
 * the install path, fills the command list once and starts a registry watcher whose handler queues
 * a comparison of threat counters onto MainLoop and raises EventsCallback when they change.
 * GetAppStatus, GetAppStatistics and GetStoredItems read the registry again on every call through
 * WebrootHelper. The commands and PutAppSettings all request actions through
 * WebrootHelper.SetValue, and Dispose clears the commands, drops subscribers and stops the
 * watcher.
 */
using System.Linq;
using System.ServiceProcess;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.EndpointSecurity;
using AlveNix.Cag.Core.Agent.EndpointSecurity.ExtensionModel;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Params;
using AlveNix.Cag.Core.Agent.EndpointSecurity.Webroot;
using AlveNix.Cag.Core.Util;

namespace WindowsAgent.EndpointSecurity.Webroot
{
    public class WebrootConnector : ISecurityConnector, ISecurityConnectorSettingsManagement, ISecurityConnectorCommands, ISecurityConnectorRealtimeEvents
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Install path from WebrootHelper.GetInstallPath; Initialize fails while it is null or
        /// empty.
        /// </summary>
        private string wrsa;
        /// <summary>
        /// Process name used by GetAppStatus to check that the product is running; with a path
        /// ending in "svc.exe" this is "svc".
        /// </summary>
        private string wrsaAppName;

        /// <summary>
        /// Replaced on each Initialize and disposed by Dispose, so only one watcher raises
        /// ThreatsDetected at a time.
        /// </summary>
        private RegistryWatcher threatsWatcher;

        /// <summary>
        /// Last seen ActiveThreats and Infected status values; ThreatsDetected compares fresh reads
        /// against these to decide whether to raise a status event.
        /// </summary>
        private int activeThreats;
        private int infected;

        public event SecurityEventCallbackEventHandler EventsCallback;

        public void Dispose()
        {
            // Errors during teardown are swallowed so Dispose does not throw.
            try
            {
                // Clearing the list lets a later Initialize fill it again, because Initialize only
                // adds commands to an empty list.
                commands?.Clear();
                EventsCallback = null;
                threatsWatcher?.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        public ConnectorReturnCode Initialize(EndpointSecuritySoftware product)
        {
            wrsa = WebrootHelper.GetInstallPath();
            if (string.IsNullOrEmpty(wrsa))
                return ConnectorReturnCode.ReturnErrorProductInstallationNotFound;

            wrsaAppName = System.IO.Path.GetFileNameWithoutExtension(wrsa);

            // Guards against duplicate commands when Initialize is called again without Dispose in
            // between.
            if (!commands.Any())
            {
                commands.Add(new UpdateNowCommand(this));
                commands.Add(new DeepScanNowCommand());
                commands.Add(new FullScanNowCommand());
                commands.Add(new RunCleanupNowCommand());
                commands.Add(new VerifyAuthenticityOfServicesCommand());
                commands.Add(new FileScanCommand());
                commands.Add(new EnableProtectionNowCommand());
            }

            // Disposes any watcher from an earlier Initialize before replacing it, so a stale
            // watcher cannot keep raising events.
            threatsWatcher?.Dispose();
            threatsWatcher = new RegistryWatcher(Microsoft.Win32.RegistryHive.LocalMachine, EndpointSecurityConsts.Webroot.RegistryThreatsKey);
            threatsWatcher.Start();
            threatsWatcher.RegChanged += ThreatsDetected;

            return ConnectorReturnCode.ReturnSuccess;
        }

        /// <summary>
        /// Runs on every change under the threats key, but the reads and comparison are queued onto
        /// MainLoop rather than done inside the watcher's handler.
        /// </summary>
        private void ThreatsDetected(object sender, System.EventArgs eventArgs)
        {
            MainLoop.Queue(() =>
            {
                var tmpInfected = 0;
                var tmpActiveThreats = 0;
                try
                {
                    // A failed read leaves the out value at 0, so a missing counter counts as 0 in
                    // the comparison.
                    WebrootHelper.TryGetData("ActiveThreats", out tmpActiveThreats);
                    WebrootHelper.TryGetData("Infected", out tmpInfected);

                    // Raises an event only when a counter actually changed; for example stored
                    // infected 0 and a fresh read of 1 raises one Status event, and a second
                    // change notification with the same values raises none.
                    if (tmpInfected != infected || tmpActiveThreats != activeThreats)
                        EventsCallback?.Invoke(this, new CustomEndpointSecurityEventArgs(CustomEndpointSecurityEventArgs.EventType.Status));
                }
                finally
                {
                    // In a finally block so the stored values follow the latest reads even if a
                    // subscriber throws, which keeps the next comparison against current data.
                    infected = tmpInfected;
                    activeThreats = tmpActiveThreats;
                }
            });
        }

        public AppStatus GetAppStatus()
        {
            // Defaults returned when values are missing: the update time is the current time, no
            // reboot, license expiration DateTime.MinValue and an inactive state.
            var status = new AppStatus
                         {
                             UpdateInfo = new UpdateInfo { LastUpdateTime = System.DateTime.Now },
                             RebootInfo = new RebootInfo { RebootRequired = false },
                             License = new LicenseInfo { ExpirationDate = System.DateTime.MinValue },
                             RtpState = AppRtpState.DisabledEmpty,
                             State = AppState.Inactive
                         };

            int intValue;

            // The expiration date is read only when IsExpired is present and equal to 0, so an
            // expired or unknown license keeps DateTime.MinValue.
            if (WebrootHelper.TryGetData("IsExpired", out intValue))
            {
                if (intValue == 0)
                {
                    if (WebrootHelper.TryGetData("ExpirationDate", out intValue))
                        status.License.ExpirationDate = UnixDateTime.Convert(intValue);
                }
            }

            // AttentionRequired equal to 1 is reported through RebootInfo as a required reboot,
            // with the value name as the reason text.
            if (WebrootHelper.TryGetData("AttentionRequired", out intValue))
            {
                if (intValue == 1)
                {
                    status.RebootInfo.RebootRequired = true;
                    status.RebootInfo.ReasonMsg = "AttentionRequired";
                }
            }

            // Only the count of matching processes is used, so each Process object is disposed
            // right away.
            var wrsaProcesses = System.Diagnostics.Process.GetProcessesByName(wrsaAppName);
            foreach (var process in wrsaProcesses)
                process.Dispose();

            // The state becomes Active only when a process with the product's name is running and
            // ProtectionEnabled reads exactly 1.
            if (wrsaProcesses.Length != 0)
            {
                if (WebrootHelper.TryGetData("ProtectionEnabled", out intValue))
                {
                    if (intValue == 1)
                        status.State = AppState.Active;
                }
            }

            return status;
        }

        public ConfigObject GetAppStatistics()
        {
            // Each GetData call falls back to 0 when the value is missing or not an int. The
            // Values entries wrap raw reads, so a missing int becomes 0 and a missing string
            // becomes a StringValue of null.
            var stats = new WebrootStatistics
                        {
                            ProtectionEnabled       = WebrootHelper.GetData("ProtectionEnabled", 0),
                            RootkitShieldEnabled    = WebrootHelper.GetData("RootkitShieldEnabled", 0),
                            WebThreatShieldEnabled  = WebrootHelper.GetData("WebThreatShieldEnabled", 0),
                            OfflineShieldEnabled    = WebrootHelper.GetData("OfflineShieldEnabled", 0),
                            FirewallEnabled         = WebrootHelper.GetData("FirewallEnabled", 0),
                            PhishingShieldEnabled   = WebrootHelper.GetData("PhishingShieldEnabled", 0),
                            RemediationEnabled      = WebrootHelper.GetData("RemediationEnabled", 0),
                            WasJustInfected         = WebrootHelper.GetData("WasJustInfected", 0),
                            HasBeenInfected         = WebrootHelper.GetData("HasBeenInfected", 0),
                            AttentionRequired       = WebrootHelper.GetData("AttentionRequired", 0),
                            Infected                = WebrootHelper.GetData("Infected", 0),
                            ThreatBlocked           = WebrootHelper.GetData("ThreatBlocked", 0),
                            ActiveThreats           = WebrootHelper.GetData("ActiveThreats", 0),
                            ThreatsRemoved          = WebrootHelper.GetData("ThreatsRemoved", 0),
                            Values                  =
                            {
                                ["SKU"]                     = WebrootHelper.GetStringValue("SKU"),
                                ["Version"]                 = WebrootHelper.GetStringValue("Version"),
                                ["IsExpired"]               = WebrootHelper.GetIntValue("IsExpired"),
                                ["DaysRemaining"]           = WebrootHelper.GetIntValue("DaysRemaining"),
                                ["ActiveScans"]             = WebrootHelper.GetIntValue("ActiveScans"),
                                ["LastScan"]                = WebrootHelper.GetDateTimeValue("LastScan"),
                                ["LastScanDuration"]        = WebrootHelper.GetIntValue("LastScanDuration"),
                                ["LastScanCount"]           = WebrootHelper.GetIntValue("LastScanCount"),
                                ["ScanCount"]               = WebrootHelper.GetIntValue("ScanCount"),
                                ["LastQuickScan"]           = WebrootHelper.GetDateTimeValue("LastQuickScan"),
                                ["LastQuickScanDuration"]   = WebrootHelper.GetIntValue("LastQuickScanDuration"),
                                ["LastFullScan"]            = WebrootHelper.GetDateTimeValue("LastFullScan"),
                                ["LastFullScanDuration"]    = WebrootHelper.GetIntValue("LastFullScanDuration"),
                                ["LastCustomScan"]          = WebrootHelper.GetDateTimeValue("LastCustomScan"),
                                ["LastCustomScanDuration"]  = WebrootHelper.GetIntValue("LastCustomScanDuration"),
                                ["LastDeepScan"]            = WebrootHelper.GetDateTimeValue("LastDeepScan"),
                                ["LastDeepScanDuration"]    = WebrootHelper.GetIntValue("LastDeepScanDuration"),
                                ["NumOverrides"]            = WebrootHelper.GetIntValue("NumOverrides"),
                                ["NumUnknowns"]             = WebrootHelper.GetIntValue("NumUnknowns"),
                                ["NumProtected"]            = WebrootHelper.GetIntValue("NumProtected"),
                                ["LastBlockedURL"]          = WebrootHelper.GetStringValue("LastBlockedURL"),
                                ["LastThreatSeen"]          = WebrootHelper.GetDateTimeValue("LastThreatSeen"),
                                ["NumBlockedURLs"]          = WebrootHelper.GetIntValue("NumBlockedURLs"),
                                ["NumAllowedURLs"]          = WebrootHelper.GetIntValue("NumAllowedURLs"),
                                ["SystemAnalyzerScore"]     = WebrootHelper.GetStringValue("SystemAnalyzerScore"),
                                ["HardwareScore"]           = WebrootHelper.GetStringValue("HardwareScore"),
                                ["SoftwareScore"]           = WebrootHelper.GetStringValue("SoftwareScore"),
                                ["ThreatsScore"]            = WebrootHelper.GetStringValue("ThreatsScore"),
                            }
                        };

            string strValue;

            // LatestThreat is stored as an encoded threat entry: when it parses, only its
            // RestorePath is reported, otherwise the raw text is kept, and when the read fails an
            // empty string is used.
            if (WebrootHelper.TryGetData("LatestThreat", out strValue))
            {
                InfectedItem item;

                if (WebrootUtilities.TryParseInfectedItem(strValue, out item))
                    stats.Values["LatestThreat"] = new StringValue(item.RestorePath);
                else
                    stats.Values["LatestThreat"] = new StringValue(strValue);
            }
            else
            {
                stats.Values["LatestThreat"] = new StringValue(string.Empty);
            }

            return stats;
        }

        /// <summary>
        /// Returns Current items only when at least one status indicator reports a threat;
        /// otherwise a Current request falls through to the empty result. A Quarantine request
        /// always returns every history entry.
        /// </summary>
        public System.Collections.Generic.IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            // Fresh local reads that shadow the fields of the same names, so this method does not
            // depend on ThreatsDetected having run.
            int activeThreats;
            WebrootHelper.TryGetData("ActiveThreats", out activeThreats);

            int infected;
            WebrootHelper.TryGetData("Infected", out infected);

            int attentionRequired;
            WebrootHelper.TryGetData("AttentionRequired", out attentionRequired);

            if ((activeThreats >= 1 || infected == 1 || attentionRequired == 1)
                && container == StoredItemContainer.Current)
            {
                var items = new System.Collections.Generic.List<InfectedItem>();

                // Every entry under the active threats key is reported as a current, active item.
                items.AddRange(ReadThreats(EndpointSecurityConsts.Webroot.RegistryActiveThreatsKey));
                foreach (var i in items)
                {
                    i.Container = StoredItemContainer.Current;
                    i.Status = StoredItemStatus.Active;
                }

                // History entries are added to the current list only when the file they refer to
                // still exists on disk; entries with an empty RestorePath are dropped.
                var historyItems = ReadThreats(EndpointSecurityConsts.Webroot.RegistryHistoryThreatsKey);

                foreach (var item in historyItems)
                {
                    if (!string.IsNullOrEmpty(item.RestorePath))
                    {
                        if (System.IO.File.Exists(item.RestorePath))
                        {
                            item.Container = StoredItemContainer.Current;
                            item.Status = StoredItemStatus.Active;
                            items.Add(item);
                            continue;
                        }

                        // Paths inside an archive contain the archive name followed by a slash, so
                        // the archive file itself is checked instead.
                        var archiveExtensions = new[] { ".zip/", ".rar/" };
                        foreach (var ext in archiveExtensions)
                        {
                            if (item.RestorePath.IndexOf(ext, System.StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                var i = item.RestorePath.IndexOf(ext, System.StringComparison.OrdinalIgnoreCase);

                                // Remove(i + 4) keeps the path up to the end of the extension; for
                                // "C:\dl\a.zip/inner.exe", i points at ".zip/" and the check runs
                                // on "C:\dl\a.zip".
                                if ((i < 0) || !System.IO.File.Exists(item.RestorePath.Remove(i + 4)))
                                    break;

                                item.Container = StoredItemContainer.Current;
                                item.Status = StoredItemStatus.Active;
                                items.Add(item);
                                // Stops after the first extension found in the path, whether or
                                // not the archive exists.
                                break;
                            }
                        }
                    }
                }

                return items;
            }

            // Quarantine lists all history entries as removed, including any that the Current
            // branch reports as active because their file still exists.
            if (container == StoredItemContainer.Quarantine)
            {
                var items = ReadThreats(EndpointSecurityConsts.Webroot.RegistryHistoryThreatsKey);
                foreach (var i in items)
                {
                    i.Container = StoredItemContainer.Quarantine;
                    i.Status = StoredItemStatus.Removed;
                }

                return items;
            }

            return System.Linq.Enumerable.Empty<InfectedItem>();
        }

        /// <summary>
        /// Reads a threat list stored as a Count value plus values named "1" through Count. Missing
        /// or unparsable entries are skipped, so the result can be shorter than Count, and without
        /// a Count value the result is empty.
        /// </summary>
        internal static System.Collections.Generic.IList<InfectedItem> ReadThreats(string location)
        {
            int count;
            if (WebrootHelper.TryGetData(location, "Count", out count))
            {
                var items = new System.Collections.Generic.List<InfectedItem>(count);
                for (var n = 1; n <= count; n++)
                {
                    InfectedItem item;
                    string data;
                    // Value names are formatted with the invariant culture so that the names are
                    // plain digits on every system locale.
                    if (WebrootHelper.TryGetData(location, n.ToString(System.Globalization.CultureInfo.InvariantCulture), out data))
                    {
                        if (WebrootUtilities.TryParseInfectedItem(data, out item))
                            items.Add(item);
                    }
                }
                return items;
            }
            return new InfectedItem[0];
        }

        public ConnectorReturnCode PutTaskSettings(ConfigObject settings)
        {
            return ConnectorReturnCode.ReturnSuccess;
        }

        public ConnectorReturnCode PutAppSettings(ConfigObject settings)
        {
            // For the first five minutes after the agent's recorded install date, no update is
            // requested; for example, three minutes after install the call returns success without
            // writing anything. The settings argument is not read.
            if ((System.DateTime.Now - EndpointSecurityManager.Instance.InstallDate).TotalMinutes < 5)
                return ConnectorReturnCode.ReturnSuccess;

            // Writing 1 to the UpdateNow action value is how an update is requested; the product
            // is expected to act on the value.
            WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "UpdateNow", 1);

            return ConnectorReturnCode.ReturnSuccess;
        }

        public ConfigObject GetTaskSettings(string taskId)
        {
            return new ConfigObject();
        }

        public System.Collections.Generic.IEnumerable<ISecurityCommand> Commands => commands;
        /// <summary>
        /// Filled once by Initialize and cleared by Dispose; it is exposed as Commands.
        /// </summary>
        readonly System.Collections.Generic.IList<ISecurityCommand> commands = new System.Collections.Generic.List<ISecurityCommand>();

        /// <summary>
        /// Goes through PutAppSettings, so the five-minute guard after install also applies to
        /// explicit update commands.
        /// </summary>
        private sealed class UpdateNowCommand : ISecurityCommand
        {
            private readonly WebrootConnector m_connector;

            public UpdateNowCommand(WebrootConnector connector)
            {
                m_connector = connector;
            }

            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.UpdateNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                m_connector.PutAppSettings(new ConfigObject());
            }
        }

        /// <summary>
        /// This command and the scan, cleanup, verification and protection commands each request
        /// their action by writing 1 to a named value under the actions key.
        /// </summary>
        private sealed class DeepScanNowCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.DeepScanNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "DeepScanNow", 1);
            }
        }

        private sealed class FullScanNowCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.FullScanNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "FullScanNow", 1);
            }
        }

        private sealed class RunCleanupNowCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.RunCleanupNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "RunCleanupNow", 1);
            }
        }

        private sealed class VerifyAuthenticityOfServicesCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.VerifyAuthenticityOfServicesNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "VerifyAuthenticityNow", 1);
            }
        }

        private sealed class FileScanCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.FileScanNow;

            /// <summary>
            /// Needs a "target.scan" entry holding a string; a null or empty args table, a missing
            /// entry or an empty path writes nothing.
            /// </summary>
            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                if (args == null || args.Count == 0)
                    return;

                var file = (string)args["target.scan"] ?? string.Empty;
                if (!string.IsNullOrEmpty(file))
                {
                    Logger.Info(System.Globalization.CultureInfo.InvariantCulture, "AES - Starting file scan '{0}'", file);
                    // Unlike the other actions, the value written is the target path rather than
                    // 1.
                    WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "FileScanNow", file);
                }
            }
        }

        private sealed class EnableProtectionNowCommand : ISecurityCommand
        {
            public EndpointSecurityCommandType CommandType => EndpointSecurityCommandType.EnableProtectionNow;

            public void Execute(SecurityCommandContext context, System.Collections.Hashtable args)
            {
                WebrootHelper.SetValue(EndpointSecurityConsts.Webroot.RegistryActionsKey, "EnableProtectionNow", 1);
            }
        }
    }

    /// <summary>
    /// Registry access helpers; every read and write is under HKEY_LOCAL_MACHINE, and the
    /// single-argument reads use the status key.
    /// </summary>
    internal static class WebrootHelper
    {
        /// <summary>
        /// Returns false with default(T) when the key can't be opened or the cast fails. A missing
        /// int value fails because the unboxing of null throws, but a missing string value returns
        /// true with null.
        /// </summary>
        public static bool TryGetData<T>(string keyPath, string value, out T data)
        {
            Microsoft.Win32.RegistryKey key = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath);
                if (key == null)
                {
                    data = default(T);
                    return false;
                }

                data = (T)key.GetValue(value);
                return true;
            }
            catch
            {
                data = default(T);
                return false;
            }
            finally
            {
                // Disposes the key on every path; a using on a null key does nothing, so the
                // failed-open case is covered.
                using (key)
                {}
            }
        }

        public static bool TryGetData<T>(string value, out T data)
        {
            return TryGetData(EndpointSecurityConsts.Webroot.RegistryStatusKey, value, out data);
        }

        public static T GetData<T>(string value, T defaultValue)
        {
            T v;

            if (!TryGetData(EndpointSecurityConsts.Webroot.RegistryStatusKey, value, out v))
                return defaultValue;

            return v;
        }

        public static IntValue GetIntValue(string name)
        {
            int value;
            TryGetData(name, out value);
            return new IntValue(value);
        }

        public static StringValue GetStringValue(string name)
        {
            string value;
            TryGetData(name, out value);
            return new StringValue(value);
        }

        public static DateTimeValue GetDateTimeValue(string name)
        {
            int value;
            TryGetData(name, out value);
            return new DateTimeValue(UnixDateTime.Convert(value));
        }

        /// <summary>
        /// Uses the InstallDir value first. When that value is null, it falls back to the image
        /// path of the "WRSVC" service, but only if that service is registered.
        /// </summary>
        public static string GetInstallPath()
        {
            string installPath;
            TryGetData(EndpointSecurityConsts.Webroot.RegistryRootKey, "InstallDir", out installPath);

            if (installPath == null)
            {
                var services = System.ServiceProcess.ServiceController.GetServices();
                var found = services.FirstOrDefault(s => s.ServiceName == "WRSVC");
                // The list of services is only needed for the lookup, so every controller is
                // disposed; found is then checked only for null.
                foreach (var service in services)
                    service.Dispose();
                if (found != null)
                {
                    string imagePath;
                    TryGetData(EndpointSecurityConsts.Webroot.RegistryServiceKey, "ImagePath", out imagePath);

                    if (imagePath != null)
                    {
                        try
                        {
                            // A quoted image path such as "\"C:\Prog\App\svc.exe\" -x" splits on
                            // quotes into an empty first piece and the path, so index 1 gives
                            // C:\Prog\App\svc.exe; an unquoted path is used as it stands.
                            installPath = imagePath.Contains("\"") ? imagePath.Split('\"')[1] : imagePath; // remove quotes
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                }
            }

            return installPath;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it if it is absent; when no key is returned, the
        /// write is skipped silently.
        /// </summary>
        public static void SetValue(string key, string name, object value)
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key))
            {
                if (k == null)
                    return;

                k.SetValue(name, value);
            }
        }
    }
}
