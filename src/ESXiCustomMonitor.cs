/*
 * Checks one sensor group of a virtualization host, picked by the monitor data's type (disk
 * health, fans or power supplies), and queues an alert for each sensor whose status is not normal.
 * DoMonitor gets a sensor-name-to-status dictionary from GetStatuses, logs every entry, and hands
 * each abnormal sensor name to CreateAlert unless the alert queue already holds an alert with that
 * name as its diagnostics. A failed status query yields an empty dictionary, so that run raises
 * nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ESXiManagement;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Collections;
using AlveNix.Cag.Core.Util;
using Mono.Addins;
using NLog;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{FDB5F9B6-A3B3-4C35-9340-78AD2176F190}")]
    class ESXiCustomMonitor : Monitor<ESXiCustomMonitorData, ESXiCustomMonitorAlert>
    {
        #region types
        /// <summary>
        /// Read from the monitor data on every access; it selects the query in GetStatuses and is
        /// carried into every alert.
        /// </summary>
        public ResourceUsageType Type { get { return MonitorData.MonitorType; } }
        #endregion // types

        #region methods
        public override MonitorSchedule Execute()
        {
            DoMonitor();
            return MonitorSchedule.MonitorDelayed;
        }

        private void DoMonitor()
        {
            Logger.Debug(String.Format(CultureInfo.InvariantCulture, "ESXi {0} MONITOR - Do monitor", this.Type));
            var statuses = GetStatuses();
            Logger.Debug(String.Format(CultureInfo.InvariantCulture, "ESXi {0} Monitor got {1} statuses.", this.Type, statuses.Count));
            // The check ignores case, so "Normal" and "normal" both count as healthy; any other
            // text, including an empty status, counts as abnormal.
            var abnormalStatuses = statuses.Where(status => status.Value.ToUpperInvariant() != "NORMAL");

            // Log the statuses that were gotten from the monitor type, doesn't matter if they are normal or not.
            statuses.ForEach(fs => Logger.Debug(CultureInfo.InvariantCulture, "ESXi - Sensor name: {0} Status: {1}", fs.Key, fs.Value));

            abnormalStatuses.ForEach(status =>
            {
                var diagnostic = status.Key;
                // Duplicates are found by sensor name alone, so while an alert for this sensor is
                // in the queue, repeated abnormal readings add nothing. The cast assumes every
                // queued alert is an ESXiCustomMonitorAlert.
                var alreadyExists = AlertsQueue.Any(a => ((ESXiCustomMonitorAlert)a).Diagnostics == diagnostic);
                if (!alreadyExists)
                {
                    var monitorAlert = CreateAlert(diagnostic);
                    AlertsQueue.Add(monitorAlert);
                    Logger.Info("{0}", monitorAlert);
                }
            });
        }

        private Dictionary<string, string> GetStatuses()
        {
            try
            {
                // A null manager, like a type outside the three cases, falls through to the
                // exception at the end.
                var esxiManager = ESXiManager.GetInstance(MonitorData.DeviceUID);
                if (esxiManager != null)
                {
                    switch (Type)
                    {
                        case ResourceUsageType.CustomEsxiDiskHealth:
                            return esxiManager.GetDiskHealthStatus();
                        case ResourceUsageType.CustomEsxiFans:
                            return esxiManager.GetFanStatus();
                        case ResourceUsageType.CustomEsxiPowerSupply:
                            return esxiManager.GetPSUStatus();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only exceptions raised inside the try end up here; they become an empty result,
                // so DoMonitor sees zero statuses.
                Logger.Warn(ex, CultureInfo.InvariantCulture, "ESXiCustomMonitor: Could not get the status of the {1} for {0}.", MonitorData.DeviceUID, Type);
                return new Dictionary<string, string>();
            }

            // Thrown outside the try, so it propagates out of DoMonitor and Execute rather than
            // being logged here.
            throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, "ESXi Custom Monitor not implemented for type '{0}'", this.Type));
        }

        private ESXiCustomMonitorAlert CreateAlert(string diagnostics)
        {
            // The numeric argument is 0 here, where the printer monitor passes its threshold; the
            // sensor name becomes the diagnostics that the duplicate check compares. A missing
            // Response means no ticket and no email.
            return new ESXiCustomMonitorAlert(MonitorData.InstanceID,
               DateTime.Now,
               MonitorSchedule.MonitorDelayed,
               0.0F,
               MonitorData.Severity,
               MonitorData.Response == null ? false : MonitorData.Response.CreatesTicket,
               MonitorData.Response == null ? false : MonitorData.Response.SendsEmails,
               MonitorData.AutoResolveMinutes,
               Type,
               MonitorData.DeviceUID,
               diagnostics);
        }

        public override void Initialize(IDictionary settings)
        {
        }

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture, "ESXiCustomMonitor - {0}: Device UID: '{1}'", this.Type.ToString(), this.MonitorData.DeviceUID);
        }
        #endregion // methods

        #region overrides
        protected override void Dispose(bool disposing)
        {
        }
        #endregion // overrides

        #region fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        #endregion // fields

        public override bool CanSuspend { get { return true; } }
    }
}
