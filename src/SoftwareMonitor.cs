/*
 * Detects installs, removals and version changes of installed software by comparing successive
 * audit snapshots. Initialize queues a first snapshot and then starts registry watchers on the
 * four Uninstall roots. Each watcher event queues a fresh snapshot, diffs it against the stored
 * one and adds alerts for the statuses the monitor is configured for. Snapshot building, the diff
 * and disposal all run as MainLoop.QueueWait work items that share _softwareSnapshot and
 * _watchers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using Microsoft.Win32;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{14D38998-B03B-43B8-9959-A302719F9F8F}")]
    internal class SoftwareMonitor : Monitor<SoftwareMonitorData, SoftwareMonitorAlert>
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// _audit and _windowsAudit refer to the same object; the cast view is needed for
        /// AddInstances.
        /// </summary>
        private readonly IAudit _audit;
        private AuditValues _softwareSnapshot;
        private Audit _windowsAudit;
        /// <summary>
        /// Null until CreateWatchers runs and again after disposal; the null check in
        /// CreateWatchers keeps watchers from being created twice.
        /// </summary>
        private IList<RegistryWatcher> _watchers;

        public SoftwareMonitor(IAudit audit)
        {
                _audit = audit;
                // The cast throws InvalidCastException unless the supplied audit is an Audit, so
                // this monitor works only with that implementation.
                _windowsAudit = (Audit)audit;
        }

        /// <summary>
        /// While live the monitor returns Stop, because its work is driven by registry events
        /// rather than the schedule; once disposed it returns Default.
        /// </summary>
        public override MonitorSchedule Execute()
        {
            if (!Disposed)
                return MonitorSchedule.Stop;
            return MonitorSchedule.Default;
        }

        public override void Initialize(IDictionary settings)
        {
            // The snapshot is taken before the watchers start, so an event from a started watcher
            // finds a baseline to diff against.
            MainLoop.QueueWait(() =>
             {
                CreateSoftwareSnapshot();
                CreateWatchers();
             });
        }
        private void CreateSoftwareSnapshot()
        {
            _audit.Init();

            _softwareSnapshot = new AuditValues(AuditFieldId.InstalledSoftware, null, null, "Win32_product");
            _windowsAudit.AddInstances(_softwareSnapshot);
            // With a ProductName pattern, only entries whose instance name matches it
            // case-insensitively are kept, and entries with no instance name are dropped. A null
            // or empty pattern keeps everything.
            if (!string.IsNullOrEmpty(MonitorData.ProductName))
            {
                _softwareSnapshot.Values = _softwareSnapshot
                    .Where(afv => !string.IsNullOrEmpty(afv.InstanceName) && afv.InstanceName.Matches(MonitorData.ProductName, RegexOptions.IgnoreCase))
                    .ToList();
            }
        }

        private void CreateWatchers()
        {
            if (_watchers != null)
                return;

            // Native and Wow6432Node views of the Uninstall key under both the machine and user
            // hives, so both 32-bit and 64-bit registrations are watched.
            var roots = new[]
                {
                    Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    Tuple.Create(RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
                    Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
                    Tuple.Create(RegistryHive.CurrentUser, @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall")
                };

            _watchers = new List<RegistryWatcher>(roots.Length);

            foreach (var root in roots)
            {
                // A root that cannot be watched is logged and skipped while the others still
                // start, so _watchers may hold fewer than four entries.
                try
                {
                    var watcher = new RegistryWatcher(root.Item1, root.Item2);
                    watcher.RegChanged += WatcherEventArrived;
                    watcher.Start();
                    _watchers.Add(watcher);
                }
                catch (Exception e)
                {
                    Logger.Info(e, "SoftwareMonitor - Failed to Start");
                }
            }
        }

        /// <summary>
        /// Called by any watcher. All diffing is queued onto the main loop, and the new snapshot
        /// uses the same filter as the first so both sides compare like with like.
        /// </summary>
        internal void WatcherEventArrived(object sender, EventArgs e)
        {
            if (Disposed)
                return;
            MainLoop.QueueWait(() =>
            {
                var newSoftwareSnapshot = new AuditValues(AuditFieldId.InstalledSoftware, null, null, "Win32_product");
                _windowsAudit.AddInstances(newSoftwareSnapshot);
                if (!string.IsNullOrEmpty(MonitorData.ProductName))
                {
                    newSoftwareSnapshot.Values = newSoftwareSnapshot
                        .Where(afv => !string.IsNullOrEmpty(afv.InstanceName) && afv.InstanceName.Matches(MonitorData.ProductName, RegexOptions.IgnoreCase))
                        .ToList();
                }

                // Example for the three branches: old {A key1 "1.0", B key2 "1.0"} and new {A key1
                // "2.0", C key3 "1.0"} give an Install alert for C, a Remove alert for B and a
                // Change alert for A with PrevProductVersion "1.0". Entries match on instance name
                // and Key together.
                if (MonitorData.Status.Contains(SoftwareStatus.Install))
                {
                    // see if anything new was added to the snapshot; each product added since is reported
                    var installedProducts = newSoftwareSnapshot.Where(auditFieldValue =>
                                                                                            _softwareSnapshot.FirstOrDefault(afv =>
                                                                                                string.Equals(afv.InstanceName, auditFieldValue.InstanceName) &&
                                                                                                    afv.Key.Equals(auditFieldValue.Key)) == null).ToList();

                    foreach (var installedProduct in installedProducts)
                    {
                        // A product already alerted for install and still in AlertsQueue is not
                        // alerted again, so repeated events do not duplicate it.
                        if (!AlertsQueue.Any(ma => string.Equals(((SoftwareMonitorAlert)ma).ProductName, installedProduct.InstanceName) &&
                                                                                ((SoftwareMonitorAlert)ma).Status == SoftwareStatus.Install))
                        {
                            // The audit value is passed as the product version and also copied
                            // into Diagnostics.
                            var alert = new SoftwareMonitorAlert(MonitorData.InstanceID, DateTime.Now, MonitorSchedule.Stop, 0, MonitorData.Severity,
                                                                MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                                                                MonitorData.Response != null && MonitorData.Response.SendsEmails,
                                                                MonitorData.AutoResolveMinutes, installedProduct.InstanceName, installedProduct.Value,
                                                                SoftwareStatus.Install) { Diagnostics = installedProduct.Value };

                            AlertsQueue.Add(alert);

                            Logger.Info("{0}", alert);
                        }
                    }
                }

                if (MonitorData.Status.Contains(SoftwareStatus.Remove))
                {
                    // see if anything was removed from the snapshot; each product removed since is reported
                    var removedValues = _softwareSnapshot.Where(
                        auditFieldValue =>
                        newSoftwareSnapshot.FirstOrDefault(
                            afv => string.Equals(afv.InstanceName, auditFieldValue.InstanceName) && afv.Key.Equals(auditFieldValue.Key)) ==
                                    null).ToList();

                    foreach (var removedValue in removedValues)
                    {
                        // The same duplicate guard as for installs, keyed on name and Remove
                        // status.
                        if (!AlertsQueue.Any(ma => string.Equals(((SoftwareMonitorAlert)ma).ProductName, removedValue.InstanceName) &&
                                                                                ((SoftwareMonitorAlert)ma).Status == SoftwareStatus.Remove))
                        {
                            var alert = new SoftwareMonitorAlert(MonitorData.InstanceID, DateTime.Now, MonitorSchedule.Stop, 0, MonitorData.Severity,
                                                                MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                                                                MonitorData.Response != null && MonitorData.Response.SendsEmails,
                                                                MonitorData.AutoResolveMinutes, removedValue.InstanceName, removedValue.Value,
                                                                SoftwareStatus.Remove);

                            alert.Diagnostics = removedValue.Value;
                            AlertsQueue.Add(alert);
                            Logger.Info("{0}", alert);
                        }
                    }
                }

                if (MonitorData.Status.Contains(SoftwareStatus.Change))
                {
                    // Filled as a side effect inside the search predicate, holding the old value
                    // of the entry that matched.
                    var prevVersion = string.Empty;

                    // see if anything was changed in the snapshot
                    var changedValue = newSoftwareSnapshot.FirstOrDefault(
                        auditFieldValue =>
                        {
                            var afv = _softwareSnapshot.FirstOrDefault(a => a.InstanceName == auditFieldValue.InstanceName && a.Key == auditFieldValue.Key);
                            if (afv != null && auditFieldValue.Value != afv.Value)
                            {
                                prevVersion = afv.Value;
                                return true;
                            }
                            return false;
                        });
                    
                    // This guard also compares the version, so a later change of the same product
                    // to a different value still raises an alert.
                    if (changedValue != null && !AlertsQueue.Any(ma => ((SoftwareMonitorAlert)ma).ProductName == changedValue.InstanceName &&
                                                                            ((SoftwareMonitorAlert)ma).ProductVersion == changedValue.Value &&
                                                                            ((SoftwareMonitorAlert)ma).Status == SoftwareStatus.Change))
                    {
                        var alert = new SoftwareMonitorAlert(MonitorData.InstanceID, DateTime.Now, MonitorSchedule.Stop, 0, MonitorData.Severity,
                                                            MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                                                            MonitorData.Response != null && MonitorData.Response.SendsEmails,
                                                            MonitorData.AutoResolveMinutes, changedValue.InstanceName, changedValue.Value,
                                                            SoftwareStatus.Change) { PrevProductVersion = prevVersion };
                        
                        AlertsQueue.Add(alert);
                        Logger.Info("{0}", alert);
                    }
                }

                // Replaced only after all three comparisons, so each branch diffs against the same
                // previous state; the next event then compares against this one.
                _softwareSnapshot = newSoftwareSnapshot;
            });
        }

        protected override void Dispose(bool disposing)
        {
            // Teardown runs as a main-loop work item and Disposed is set only when it completes;
            // until then WatcherEventArrived still accepts events.
            if (!Disposed)
            {
                MainLoop.QueueWait(() =>
                {
                    if (_watchers != null)
                    {
                        try
                        {
                            foreach (var watcher in _watchers)
                            {
                                // The per-watcher try keeps one failing Stop or Dispose from
                                // blocking release of the rest, and the outer finally clears the
                                // list regardless.
                                try
                                {
                                    watcher.Stop();
                                    watcher.Dispose();
                                }
                                catch
                                {
                                }
                            }
                        }
                        finally
                        {
                            _watchers = null;
                        }
                    }
                    Disposed = true;
                });
            }
        }

        public override bool CanSuspend { get { return false; } }

        public override string ToString()
        {
            // Example: pattern "Office" with statuses Install and Remove gives "SoftwareMonitor -
            // 'Office', Install,Remove".
            return string.Format(CultureInfo.InvariantCulture, "SoftwareMonitor - '{0}', {1}", MonitorData.ProductName,
                                 string.Join(",", MonitorData.Status.Select(s => s.ToString()).ToArray()));
        }
    }
}
