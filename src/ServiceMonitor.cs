/*
 * Watches one Windows service and queues alerts when its status matches the configured alert
 * status, and can start or stop that service. Initialize binds a ServiceController to the service,
 * either by exact name or by the first name that matches a pattern containing %. Each scheduled
 * Execute call runs DoMonitor, which refreshes the status, counts consecutive failing samples,
 * then either keeps a single alert current or raises one only past the threshold and later
 * auto-resolves it. The controller and the failure count are the only state carried between calls,
 * so Initialize must succeed before any sample can be taken.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using Mono.Addins;
using NLog;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{1A455F45-B63A-481E-AD3B-E0913B19C422}")]
    internal class ServiceMonitor : Monitor<ServiceStatusMonitorData, ServiceStatusMonitorAlert>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Stays null when initialization fails or no service matches the pattern; DoMonitor then
        /// does nothing on every pass.
        /// </summary>
        private ServiceController _serviceController;
        /// <summary>
        /// Counts consecutive samples in the alert status and drops to 0 on the first sample that
        /// is not.
        /// </summary>
        private int _failedCount;

        /// <summary>
        /// The monitor keeps rescheduling itself until it is disposed, then reports Stopped.
        /// </summary>
        public override MonitorSchedule Execute()
        {
            if (!Disposed)
            {
                DoMonitor();
                return MonitorSchedule.Repeating;
            }
            return MonitorSchedule.Stopped;
        }

        private void DoMonitor()
        {
            if (Disposed)
                return;

            if (_serviceController == null)
                return;

            // Refresh is needed because ServiceController caches Status; without it every sample
            // would repeat the first reading.
            _serviceController.Refresh();

            // Compares enum names case-insensitively, so an AlertStatus of Stopped matches a
            // service whose Status is Stopped.
            var failed = string.Compare(MonitorData.AlertStatus.ToString(), _serviceController.Status.ToString(), StringComparison.OrdinalIgnoreCase) == 0;
            _failedCount = failed ? _failedCount + 1 : 0;

            // An empty startup type from a failed WMI query is not "disabled", so alerting still
            // proceeds in that case.
            if (!MonitorData.IgnoreDisabledService || GetServiceStartupType().ToLowerInvariant() != "disabled")
            {
                if (!MonitorData.RespondOnThresholdOnly)
                {
                    // Without threshold mode, an alert is queued whenever none is present, whether
                    // or not this sample failed; later passes only refresh its time and status.
                    if (AlertCount.Equals(0))
                    {
                        AlertsQueue.Add(new ServiceStatusMonitorAlert(
                            MonitorData.InstanceID,
                            DateTime.UtcNow,
                            MonitorSchedule.Repeating,
                            0f,
                            MonitorData.Severity,
                            createsTicket: MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                            sendsEmails: MonitorData.Response != null && MonitorData.Response.SendsEmails,
                            autoResolveMinutes: MonitorData.AutoResolveMinutes,
                            serviceName: MonitorData.ServiceName,
                            status: _serviceController.Status));
                    }
                    else
                    {
                        var alert = (ServiceStatusMonitorAlert)AlertsQueue.First();
                        alert.TimeTaken = DateTime.UtcNow;
                        alert.Status = _serviceController.Status;
                    }
                }
                else
                {
                    // The count must exceed FailSampleCount; with FailSampleCount 2 the alert is
                    // raised on the third consecutive failing sample, and only if none is queued
                    // yet.
                    if (_failedCount > MonitorData.FailSampleCount && AlertCount.Equals(0))
                    {
                        var alert = new ServiceStatusMonitorAlert(
                            MonitorData.InstanceID,
                            DateTime.UtcNow,
                            MonitorSchedule.Repeating,
                            0f,
                            MonitorData.Severity,
                            createsTicket: MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                            sendsEmails: MonitorData.Response != null && MonitorData.Response.SendsEmails,
                            autoResolveMinutes: MonitorData.AutoResolveMinutes,
                            serviceName: MonitorData.ServiceName,
                            status: _serviceController.Status);

                        var serviceInfo = new WmiServiceProcess(_serviceController.ServiceName);
                        if (serviceInfo != null)
                        {
                            // Display name and description are added as two lines of diagnostics
                            // on the alert.
                            alert.Diagnostics = string.Join(Environment.NewLine, new[]
                            {
		                            string.Format(CultureInfo.InvariantCulture, "Service    : {0}", serviceInfo.DisplayName),
		                            string.Format(CultureInfo.InvariantCulture, "Description: {0}", serviceInfo.Description),
		                        });
                        }

                        AlertsQueue.Add(alert);
                        Logger.Info(alert);
                    }

                    // Resolution is only considered once exactly one alert is queued and the
                    // latest sample is healthy again.
                    if (AlertCount.Equals(1) && _failedCount.Equals(0))
                    {
                        var alert = (ServiceStatusMonitorAlert)AlertsQueue.First();

                        if (alert.AlertStatus != AlertStatus.Resolved)
                        {
                            if (MonitorData.AutoResolveMinutes > 0)
                            {
                                // With AutoResolveMinutes 5, the alert resolves on the first
                                // healthy sample taken more than five minutes after its
                                // AutoResolveCheckTime.
                                if ((DateTime.UtcNow - alert.AutoResolveCheckTime).TotalMinutes > MonitorData.AutoResolveMinutes)
                                {
                                    alert.AlertStatus = AlertStatus.Resolved;
                                    alert.Status = _serviceController.Status;
                                    _failedCount = 0;

                                    Logger.Info(alert);
                                }
                            }
                        }
                    }
                }
            }

            // Runs on every failing sample, independent of the disabled check and of alert
            // thresholds.
            if (failed)
            {
                try
                {
                    if (MonitorData.TakeAction)
                    {
                        // Flips the service to the opposite state: Stopped is started and Running
                        // is stopped, while pending or paused states are left alone.
                        if (_serviceController.Status == ServiceControllerStatus.Stopped)
                        {
                            Logger.Info(CultureInfo.InvariantCulture, "ServiceMonitor - starting service '{0}'...", _serviceController.ServiceName);
                            _serviceController.Start();
                        }
                        else if (_serviceController.Status == ServiceControllerStatus.Running)
                        {
                            Logger.Info(CultureInfo.InvariantCulture, "ServiceMonitor - stopping service '{0}'", _serviceController.ServiceName);
                            _serviceController.Stop();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info(ex, CultureInfo.InvariantCulture, "ServiceMonitor - could not change service '{0}' status", _serviceController.ServiceName);
                }
            }
        }

        public override void Initialize(IDictionary settings)
        {
            try
            {
                var serviceNamePattern = MonitorData.ServiceName;
                if (serviceNamePattern.Contains("%"))
                {
                    // Only the first service whose name matches the pattern is bound; later
                    // matches are ignored.
                    var match = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Like(serviceNamePattern));
                    if (match != null)
                    {
                        _serviceController = new ServiceController(match.ServiceName);
                    }
                }
                else
                {
                    _serviceController = new ServiceController(serviceNamePattern);
                }

                _serviceController.Refresh();
                // Reading Status forces a query, so a name with no matching service throws here
                // and the catch leaves the controller null.
                var status = _serviceController.Status;
            }
            catch (Exception ex)
            {
                Logger.Info(ex, "ServiceMonitor - Could not initialize");
                if (_serviceController != null)
                    _serviceController.Dispose();
                _serviceController = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The controller is released only while the monitor is not yet marked disposed.
            if (!Disposed)
            {
                if (_serviceController != null)
                    _serviceController.Dispose();
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ServiceMonitor - '{0}'", MonitorData.ServiceName);
        }
        public override bool CanSuspend
        {
            get { return true; }
        }
        /// <summary>
        /// Asks WMI for the service's StartMode, such as "Disabled" or "Auto", and returns an empty
        /// string if the query fails.
        /// </summary>
        private string GetServiceStartupType()
        {
            try
            {
                using (var service = new ManagementObject(new ManagementPath("Win32_Service.Name='" + _serviceController.ServiceName + "'")))
                {
                    return service["StartMode"].ToString();
                }
            }
            catch (Exception)
            {
                Logger.Error("Could not get StartMode for service'" + _serviceController.ServiceName + "'");
                return string.Empty;
            }
        }
    }
}
