/*
 * Reads antivirus, antispyware and firewall product records from the Windows Security Center
 * through WMI, and the built-in firewall state through a COM manager, then turns the results into
 * a queued alert or resolves one. Initialize must run first: it builds the per-category status
 * table and, only for an enabled monitor, creates the firewall manager. Each Execute on a
 * non-server system clears the table, fills it through CheckSecurityProductStatus for every
 * matching WMI instance and through CheckWindowsFirewallStatus, and then counts enabled and
 * out-of-date products per category. A failure counter kept across runs must exceed the configured
 * sample count before an alert is queued. A sole existing alert is auto-resolved after the
 * configured minutes. Dispose releases the COM manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using Mono.Addins;
using NLog;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using System.Diagnostics;

namespace WindowsAgent
{
    /// <summary>
    /// Monitor discriptions available at http://msdn.microsoft.com/en-us/library/aa363240(v=vs.85).aspx
    /// </summary>
    [Extension("/Core/Monitors", Id = "{860E8BE4-0123-4C4D-B3A2-4B7419FFB070}")]
    internal class SecurityCenterMonitor : Monitor<SecurityCenterMonitorData, SecurityCenterMonitorAlert>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These are the keys of _productStatus. Only the names are used, and they also appear in
        /// the debug log and the diagnostic text.
        /// </summary>
        private enum PRODUCT_TYPE { Firewall = 0, AntiVirus = 1, AntiSpyware = 2 };

        /// <summary>
        /// Created in Initialize only for an enabled monitor. It stays null when the monitor is
        /// disabled or creation threw, and in that case CheckWindowsFirewallStatus does nothing.
        /// Dispose releases it and sets it back to null.
        /// </summary>
        private INetFwMgr _netFwMgr;
        /// <summary>
        /// Counts checks that found a problem while no alert was queued. It is carried across runs
        /// and reset to zero only when an alert already exists or the monitor is disabled, and
        /// every count is healthy.
        /// </summary>
        private int _failedCount;
        /// <summary>
        /// Maps each category to display name and then to status. It is built once in Initialize
        /// with all three categories, so indexing by any PRODUCT_TYPE finds a dictionary. Its
        /// contents are cleared and rebuilt on every check.
        /// </summary>
        private IDictionary<PRODUCT_TYPE, IDictionary<string, SecurityCenterStatus>> _productStatus; 
        /// <summary>
        /// Handles a WMI event by passing its TargetInstance to the same per-object parser that
        /// polling uses. A missing instance, or one that is not a management object, becomes null,
        /// and the parser ignores null.
        /// </summary>
        private void _watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            if (Disposed)
                throw new ObjectDisposedException(GetType().FullName);

            var mo = e.NewEvent["TargetInstance"] as ManagementBaseObject;
            CheckSecurityProductStatus(mo);
        }

        /// <summary>
        /// Once disposed, or on a server OS, this switches the monitor off. Otherwise it runs one
        /// full check and returns Manual, so no timed repeat is requested from here.
        /// </summary>
        public override MonitorSchedule Execute()
        {
            if (Disposed || Win32PInvoke.IsServerOS) return MonitorSchedule.Off;

            Logger.Debug("SECURITY CENTER MONITOR: Checking Security Center...");
            CheckSecurityCenterObjects();

            return MonitorSchedule.Manual;
        }

        public override void Initialize(System.Collections.IDictionary settings)
        {
            try
            {
                // A null MonitorData counts as disabled, and then no firewall manager is created.
                if(MonitorData?.Enabled ?? false) _netFwMgr = new NetFwMgr() as INetFwMgr;
            }
            catch (Exception ex)
            {
                // Without the firewall COM server (not registered, or no COM off Windows) only the Security Center classes are read.
                Logger.Warn(ex, "SecurityCenterMonitor");
            }

            // All three categories exist from the start, so later lookups and counts see empty
            // dictionaries rather than missing keys.
            _productStatus = new Dictionary<PRODUCT_TYPE, IDictionary<string, SecurityCenterStatus>>
                                 {
                                     { PRODUCT_TYPE.Firewall, new Dictionary<string, SecurityCenterStatus>() },
                                     { PRODUCT_TYPE.AntiVirus, new Dictionary<string, SecurityCenterStatus>() },
                                     { PRODUCT_TYPE.AntiSpyware, new Dictionary<string, SecurityCenterStatus>() }
                                 };
        }

        /// <summary>
        /// Stores the built-in firewall under the fixed key WindowsFirewall, using the current
        /// profile's enabled flag. It has no up-to-date flag, so only the two _UpToDate values are
        /// stored. A COM failure is logged as a warning and leaves the category as the WMI pass
        /// filled it.
        /// </summary>
        private void CheckWindowsFirewallStatus()
        {
            if (Disposed)
                throw new ObjectDisposedException(GetType().FullName);

            try
            {
                if (null != _netFwMgr)
                {
                    Logger.Debug("SECURITY CENTER MONITOR: Checking Windows Firewall...");
                    var firewallEnabled = _netFwMgr.LocalPolicy.CurrentProfile.FirewallEnabled;
                    if (firewallEnabled)
                    {
                        _productStatus[PRODUCT_TYPE.Firewall]["WindowsFirewall"] = SecurityCenterStatus.On_UpToDate;
                    }
                    else
                    {
                        _productStatus[PRODUCT_TYPE.Firewall]["WindowsFirewall"] = SecurityCenterStatus.Off_UpToDate;
                    }
                    Logger.Debug(CultureInfo.InvariantCulture, "SECURITY CENTER MONITOR: Windows Firewall is enabled={0}", firewallEnabled);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "SecurityCenterMonitor");
            }
        }

        /// <summary>
        /// Turns one Security Center WMI instance into an entry keyed by its displayName, in the
        /// category that matches its class name (compared case-insensitively). An object of any
        /// other class adds nothing. Any exception while reading, such as a missing property or a
        /// null value, is logged as an error. No entry is stored for that object, because storing
        /// is the last step of each branch.
        /// </summary>
        private void CheckSecurityProductStatus(ManagementBaseObject mo)
        {
            if (Disposed)
                throw new ObjectDisposedException(GetType().FullName);

            try
            {
                var operatingSystemInfo = Platform.OperatingSystem;

                if (mo != null && mo.Properties != null)
                {
                    // Duplicate display names within one category overwrite each other, so each
                    // name holds a single status.
                    var displayName = mo.Properties["displayName"].Value.ToString();

                    if (mo.ClassPath.ClassName.Equals("antivirusproduct", StringComparison.CurrentCultureIgnoreCase))
                    {
                        bool onAccessScanningEnabled = false;
                        bool productUptoDate = false;

                        // On major version 6 and later, both flags come from one packed
                        // productState number.
                        if (operatingSystemInfo.Version.Major >= 6) //Vista, Win7/8/10, Server 2008(R2)
                        {
                            var productState = Convert.ToUInt32(mo.Properties["productState"].Value, CultureInfo.InvariantCulture);
                            // Worked example: 0x1000 has that bit set and a zero low byte, giving
                            // On_UpToDate. 0x1010 keeps the bit but has a nonzero low byte, giving
                            // On_NotUpToDate. 0x0000 gives Off_UpToDate.
                            onAccessScanningEnabled = (productState & 0x1000) == 0x1000;
                            productUptoDate = (productState & 0x00FF) == 0x0000;
                        }
                        // Major version 5 exposes separate boolean properties instead. On any
                        // other version both flags stay false, and the product is stored as
                        // Off_NotUpToDate.
                        if (operatingSystemInfo.Version.Major == 5) //Xp and Sp's, 2003
                        {
                            onAccessScanningEnabled = (bool)mo.Properties["onAccessScanningEnabled"].Value;
                            productUptoDate = (bool)mo.Properties["productUptoDate"].Value;
                        }
                        
                        if (onAccessScanningEnabled)
                        {
                            _productStatus[PRODUCT_TYPE.AntiVirus][displayName] = productUptoDate ? SecurityCenterStatus.On_UpToDate : SecurityCenterStatus.On_NotUpToDate;
                        }
                        else
                        {
                            _productStatus[PRODUCT_TYPE.AntiVirus][displayName] = productUptoDate ? SecurityCenterStatus.Off_UpToDate : SecurityCenterStatus.Off_NotUpToDate;
                        }
                    }

                    // Antispyware reads only productState, so on version 5 or earlier no branch
                    // runs and the entry is stored as Off_NotUpToDate.
                    if (mo.ClassPath.ClassName.Equals("antispywareproduct", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var onAccessScanningEnabled = false;
                        var productUptoDate = false;

                        if (operatingSystemInfo.Version.Major >= 6) //Vista, Win7/8/10, Server 2008(R2)
                        {
                            var productState = Convert.ToUInt32(mo.Properties["productState"].Value, CultureInfo.InvariantCulture);
                            onAccessScanningEnabled = (productState & 0x1000) == 0x1000;
                            productUptoDate = (productState & 0x00FF) == 0x0000;
                        }

                        if (onAccessScanningEnabled)
                        {
                            _productStatus[PRODUCT_TYPE.AntiSpyware][displayName] = productUptoDate ? SecurityCenterStatus.On_UpToDate : SecurityCenterStatus.On_NotUpToDate;
                        }
                        else
                        {
                            _productStatus[PRODUCT_TYPE.AntiSpyware][displayName] = productUptoDate ? SecurityCenterStatus.Off_UpToDate : SecurityCenterStatus.Off_NotUpToDate;
                        }
                    }

                    // Firewalls carry only an enabled flag, so the stored status is always an
                    // _UpToDate value, and only on versus off matters for this category.
                    if (mo.ClassPath.ClassName.Equals("firewallproduct", StringComparison.CurrentCultureIgnoreCase))
                    {
                        var onAccessScanningEnabled = false;

                        if (operatingSystemInfo.Version.Major >= 6) //Vista, Win7/8/10, Server 2008(R2)
                        {
                            var productState = Convert.ToUInt32(mo.Properties["productState"].Value, CultureInfo.InvariantCulture);
                            onAccessScanningEnabled = (productState & 0x1000) == 0x1000;
                        }
                        if (operatingSystemInfo.Version.Major == 5) //Xp and Sp's, 2003
                        {
                            // On version 5, the boolean enabled property replaces productState.
                            onAccessScanningEnabled = (bool)mo.Properties["enabled"].Value;
                        }

                        if (onAccessScanningEnabled)
                        {
                            _productStatus[PRODUCT_TYPE.Firewall][displayName] = SecurityCenterStatus.On_UpToDate;
                        }
                        else
                        {
                            _productStatus[PRODUCT_TYPE.Firewall][displayName] = SecurityCenterStatus.Off_UpToDate;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SecurityCenterMonitor.CheckSecurityProductStatus");
            }
        }

        /// <summary>
        /// Releases the COM manager once and nulls the field, so any later firewall check skips it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(!Disposed)
            {
                if (_netFwMgr != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(_netFwMgr);
                    _netFwMgr = null;
                }
            }
        }

        public override bool CanSuspend { get { return false; } }

        /// <summary>
        /// Runs one full check: it rebuilds the status table, derives per-category counts, and then
        /// raises, keeps or resolves the alert. A count of -1 means no product of that category was
        /// seen this run. A count of 0 means products exist but none is on.
        /// </summary>
        private void CheckSecurityCenterObjects()
        {
            // Repeats Execute's guard, so a direct call on a disposed monitor or a server OS
            // leaves the table untouched.
            if (Disposed || Win32PInvoke.IsServerOS) return;

            // Every check starts afresh, so a product no longer installed no longer counts.
            foreach (var products in _productStatus.Values)
                products.Clear();

            var connectionOptions = new ConnectionOptions { EnablePrivileges = true };    
            // Version 5 reads the older namespace and every other version reads SecurityCenter2,
            // matching the version split in CheckSecurityProductStatus.
            var securityCenterPathValue = Platform.OperatingSystem.Version.Major == 5 ? "root/SecurityCenter" : "root/SecurityCenter2";

            using (var managementClass = new ManagementClass(new ManagementScope(new ManagementPath(securityCenterPathValue), connectionOptions), null, null))
            {
                var mosLst = new List<ManagementObject>();

                // Keeps only the three product classes, compared case-insensitively. A class with
                // an empty name is skipped.
                foreach (var subclass in managementClass.GetSubclasses().OfType<ManagementObject>())
                {
                    if (!string.IsNullOrEmpty(subclass.ClassPath.ClassName) )
                    {
                        if (subclass.ClassPath.ClassName.Equals("antivirusproduct", StringComparison.CurrentCultureIgnoreCase) ||
                            subclass.ClassPath.ClassName.Equals("antispywareproduct", StringComparison.CurrentCultureIgnoreCase) ||
                            subclass.ClassPath.ClassName.Equals("firewallproduct", StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Queries every instance of the matched class with a WQL select in
                            // that class's own namespace. The searcher is disposed after its
                            // results are copied into the list.
                            using (var moSearcher = new ManagementObjectSearcher(subclass.Scope.Path.ToString(),
                                                                                 string.Format(CultureInfo.InvariantCulture, "select * from {0}",
                                                                                               subclass.ClassPath.ClassName)))
                            {
                                mosLst.AddRange(moSearcher.Get().OfType<ManagementObject>().ToArray());
                            }
                        }
                    }

                    if (mosLst.Count > 0)
                    {
                        foreach (ManagementObject mo in mosLst)
                        {
                            using (mo)
                            {
                                CheckSecurityProductStatus(mo);
                            }
                        }
                    }
                }
            }
            // Runs after the WMI pass, so the built-in firewall entry joins the firewall category
            // instead of being cleared with it.
            CheckWindowsFirewallStatus();
            // The -1 starting value marks a category with no entries, which lets the checks below
            // tell an absent category from one where every product is off.
            var enabledFwCount = -1;
            var enabledAvCount = -1;
            var enabledAsCount = -1;
            var disabledAvCount = -1;
            var disabledAsCount = -1;
            
            // Logs every category, name and status for this run at debug level.
            _productStatus.ToList().ForEach(kvp => kvp.Value.ToList().ForEach(kvp2 => Logger.Debug("SECURITY CENTER MONITOR: {0}, {1}, {2}", kvp.Key, kvp2.Key, kvp2.Value)));
            
            // Counts firewalls whose status is either On value.
            if(_productStatus[PRODUCT_TYPE.Firewall].Values.Any())
            {

                enabledFwCount = _productStatus[PRODUCT_TYPE.Firewall].Count(kvp => kvp.Value == SecurityCenterStatus.On_UpToDate || kvp.Value == SecurityCenterStatus.On_NotUpToDate);
                
            }

            if (_productStatus[PRODUCT_TYPE.AntiVirus].Values.Any())
            {

                enabledAvCount = _productStatus[PRODUCT_TYPE.AntiVirus].Count(kvp => kvp.Value == SecurityCenterStatus.On_UpToDate || kvp.Value == SecurityCenterStatus.On_NotUpToDate);
                
                // When at least one antivirus is on, only enabled out-of-date products count as
                // disabled. When none is on, any out-of-date product counts. Example: On_UpToDate
                // plus Off_NotUpToDate gives enabled 1 and disabled 0, while Off_UpToDate plus
                // Off_NotUpToDate gives enabled 0 and disabled 1.
                disabledAvCount = _productStatus[PRODUCT_TYPE.AntiVirus].Count(kvp =>
                   enabledAvCount > 0 ?
                       kvp.Value == SecurityCenterStatus.On_NotUpToDate :
                       kvp.Value == SecurityCenterStatus.On_NotUpToDate || kvp.Value == SecurityCenterStatus.Off_NotUpToDate);
            }

            if (_productStatus[PRODUCT_TYPE.AntiSpyware].Values.Any())
            {
                enabledAsCount = _productStatus[PRODUCT_TYPE.AntiSpyware].Count(kvp => kvp.Value == SecurityCenterStatus.On_UpToDate || kvp.Value == SecurityCenterStatus.On_NotUpToDate);
                
                // Same rule as for antivirus. A single On_NotUpToDate entry gives both enabled and
                // disabled 1.
                disabledAsCount = _productStatus[PRODUCT_TYPE.AntiSpyware].Count(kvp =>
                    enabledAsCount > 0 ?
                        kvp.Value == SecurityCenterStatus.On_NotUpToDate :
                        kvp.Value == SecurityCenterStatus.On_NotUpToDate || kvp.Value == SecurityCenterStatus.Off_NotUpToDate);
            }

            Logger.Debug("SECURITY CENTER MONITOR: Enabled FW's:{0}, Enabled AV's:{1}, Enabled AS's:{2}", enabledFwCount, enabledAvCount, enabledAsCount);
            Logger.Debug("SECURITY CENTER MONITOR: AlertCount: {0}, _failedCount:{1}", AlertCount, _failedCount);

            //create the alert if the count is zero
            if (AlertCount == 0 && (MonitorData?.Enabled ?? false))
            {
                // The first kind of failure is a category with entries but none of them on. An
                // absent category (-1) does not trigger it.
                if (enabledFwCount == 0 || enabledAvCount == 0 || enabledAsCount == 0)
                {
                    // The counter must pass FailSampleCount before anything is queued. With
                    // FailSampleCount 2, the third failing check without an intervening reset
                    // raises the alert.
                    _failedCount++;

                    if (_failedCount > MonitorData.FailSampleCount)
                    {
                        try
                        {
                            // Picks the first product that is off. If there is none, First throws
                            // InvalidOperationException, which the empty catch swallows. Then no
                            // alert is queued, but the counter keeps its increment.
                            var item = _productStatus.SelectMany(kvp => kvp.Value).First(kvp2 => kvp2.Value == SecurityCenterStatus.Off_UpToDate || kvp2.Value == SecurityCenterStatus.Off_NotUpToDate);
                            if (!string.IsNullOrEmpty(item.Key))
                            {

                                // The last argument is true when the chosen product is off but up
                                // to date. The diagnostics list every product in the table, not
                                // just this one.
                                var alert = new SecurityCenterMonitorAlert(MonitorData.InstanceID, DateTime.UtcNow,
                                                                            MonitorSchedule.Manual, MonitorData.Severity,
                                                                            MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                                                                            MonitorData.Response != null && MonitorData.Response.SendsEmails,
                                                                            MonitorData.AutoResolveMinutes,
                                                                            0f,
                                                                            item.Key,
                                                                            false,
                                                                            item.Value == SecurityCenterStatus.Off_UpToDate)
                                                    {
                                                        Diagnostics = GetSecurityCenterDiagnostic()
                                                    };
                                AlertsQueue.Add(alert);
                                Logger.Info("{0}", alert);
                            }
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "SecurityCenterMontor - Could not create Alert");
                        }
                    }
                }
                else
                {
                    // The second kind of failure: every present category has something on, but an
                    // out-of-date product was counted.
                    if (disabledAvCount >= 1 || disabledAsCount >= 1)
                    {

                        _failedCount++;

                        if (_failedCount > MonitorData.FailSampleCount)
                        {
                            try
                            {
                                // Picks the first out-of-date product, on or off, and passes its
                                // status to the alert.
                                var item = _productStatus.SelectMany(kvp => kvp.Value).First(kvp2 => kvp2.Value == SecurityCenterStatus.Off_NotUpToDate || kvp2.Value == SecurityCenterStatus.On_NotUpToDate);

                                if (!string.IsNullOrEmpty(item.Key))
                                {
                                    var alert = new SecurityCenterMonitorAlert(MonitorData.InstanceID, DateTime.UtcNow,
                                                                               MonitorSchedule.Manual, 0f,
                                                                               MonitorData.Severity,
                                                                               MonitorData.Response != null &&
                                                                               MonitorData.Response.CreatesTicket,
                                                                               MonitorData.Response != null &&
                                                                               MonitorData.Response.SendsEmails,
                                                                               MonitorData.AutoResolveMinutes,
                                                                               item.Key,
                                                                               item.Value)
                                                    {
                                                        Diagnostics = GetSecurityCenterDiagnostic()
                                                    };

                                    AlertsQueue.Add(alert);
                                    Logger.Info("{0}", alert);
                                }       
                            }
                            catch (InvalidOperationException)
                            {
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex, "SecurityCenterMontor - Could not create Alert");
                            }
                        }
                    }
                }
            }
            else
            {
                // This branch runs when an alert is already queued or the monitor is disabled.
                // Absent categories (-1) pass these tests. For example, firewall 1, antivirus -1,
                // antispyware -1 and both disabled counts -1 reset the counter.
                if (enabledFwCount != 0 && enabledAvCount != 0 && enabledAsCount != 0 &&
                    disabledAvCount < 1 && disabledAsCount < 1)
                {
                    _failedCount = 0;
                }
            }

            //auto-resolve alert
            if (AlertCount == 1 && _failedCount == 0)
            {
                // Only a single queued alert is considered, and only after a healthy check has
                // reset the counter.
                var alert = (SecurityCenterMonitorAlert)AlertsQueue.First();
               
                if (alert.AlertStatus != AlertStatus.Resolved && MonitorData.AutoResolveMinutes > 0)
                {
                    // Elapsed time is taken from UtcNow. With AutoResolveMinutes 30, the alert can
                    // resolve at the first check more than 30 minutes after AutoResolveCheckTime.
                    if ((DateTime.UtcNow - alert.AutoResolveCheckTime).TotalMinutes > MonitorData.AutoResolveMinutes)
                    {
                        if ((enabledFwCount == -1 || (enabledFwCount >= 1 && enabledAsCount == -1 || enabledAsCount >= 1 && enabledAvCount == -1 || enabledAvCount >= 1)))
                        {
                            if (disabledAvCount == -1 || (disabledAvCount == 0 && disabledAsCount == -1 || disabledAsCount == 0))
                            {
                                alert.AlertStatus = AlertStatus.Resolved;
                                Logger.Info("{0}", alert);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one text line per product: firewalls first, then antivirus, then antispyware. The
        /// category name is left-aligned in 15 characters. Firewalls show only Enabled or Disabled,
        /// while the other two also show up-to-date state, e.g. "AntiVirus      : X (Enabled, Up to
        /// date)".
        /// </summary>
        private string GetSecurityCenterDiagnostic()
        {
            var sb = new StringBuilder();

            foreach (var item in _productStatus[PRODUCT_TYPE.Firewall].Keys)
            {
                var status = _productStatus[PRODUCT_TYPE.Firewall][item];
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0,-15}: {1} ({2}){3}", PRODUCT_TYPE.Firewall, item, status == SecurityCenterStatus.On_UpToDate || status == SecurityCenterStatus.On_NotUpToDate ? "Enabled" : "Disabled", Environment.NewLine);
            }

            foreach (var item in _productStatus[PRODUCT_TYPE.AntiVirus].Keys)
            {
                var status = _productStatus[PRODUCT_TYPE.AntiVirus][item];
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0,-15}: {1} ({2}){3}", PRODUCT_TYPE.AntiVirus, item, status == SecurityCenterStatus.On_UpToDate ? "Enabled, Up to date" : status == SecurityCenterStatus.On_NotUpToDate ? "Enabled, Not Up to date" : status == SecurityCenterStatus.Off_UpToDate ? "Disabled, Up to date" : "Disabled, Not Up to date", Environment.NewLine);
            }

            foreach (var item in _productStatus[PRODUCT_TYPE.AntiSpyware].Keys)
            {
                var status = _productStatus[PRODUCT_TYPE.AntiSpyware][item];
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0,-15}: {1} ({2}){3}", PRODUCT_TYPE.AntiSpyware, item, status == SecurityCenterStatus.On_UpToDate ? "Enabled, Up to date" : status == SecurityCenterStatus.On_NotUpToDate ? "Enabled, Not Up to date" : status == SecurityCenterStatus.Off_UpToDate ? "Disabled, Up to date" : "Disabled, Not Up to date", Environment.NewLine);
            }

            return sb.ToString();
        }

        public override string ToString()
        {
            // Reads MonitorData.Enabled directly, so MonitorData must be set before this is
            // called.
            return string.Format(CultureInfo.InvariantCulture, "SecurityCenterMonitor - {0}", MonitorData.Enabled ? "Enabled" : "Disabled");
        }
    }
}
