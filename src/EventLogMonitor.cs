/*
 * Raises alerts for new Windows event log entries that match this monitor's configured log, source
 * and patterns. One WMI watcher, held in a static field, is created on the first successful
 * Initialize and shared by every instance in the process, and each instance's Initialize adds its
 * own handler to it. Each new Win32_NTLogEvent is unpacked by WatcherFiredHandler, then filtered
 * by EventLogEventArrived against MonitorData, and a match is added to AlertsQueue. Dispose
 * detaches only this instance's handler and leaves the shared watcher running for the others.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using Mono.Addins;
using NLog;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{B3A9541A-F4A6-442B-8CA6-D10BB607C641}")]
    internal class EventLogMonitor : Monitor<EventLogMonitorData, EventLogMonitorAlert>
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so all instances share one watcher, and CreateWatcher builds it at most once
        /// while the field stays non-null.
        /// </summary>
        private static ManagementEventWatcher _watcher;
        private const string EventCode = "EventCode";
        private const string EventType = "EventType";
        private const string SourceName = "SourceName";
        private const string TimeGenerated = "TimeGenerated";
        private const string Seperator = ":";
        private bool _disposed = false;

        private void CreateWatcher()
        {
            try
            {
                if (_watcher == null)
                {
                    var connectionOptions = new ConnectionOptions() { EnablePrivileges = true };

                    var scope =
                        new ManagementScope(ManagementPath.DefaultPath, connectionOptions);

                    // Polls WMI every second (the WITHIN interval) for newly created
                    // Win32_NTLogEvent instances, so an entry can be seen up to about a second
                    // after it is written.
                    var query = new WqlEventQuery(
                        "__InstanceCreationEvent",
                        new TimeSpan(0, 0, 1),
                        "TargetInstance isa \"Win32_NTLogEvent\"");

                    _watcher = new ManagementEventWatcher(scope, query);
                    _watcher.Start();
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "EventLogMonitor - Could not create Normal watcher");
                // A watcher that did not start is not kept, so the next Initialize tries again.
                _watcher = null;
            }
        }

        private void WatcherFiredHandler(object sender, EventArrivedEventArgs ev)
        {
            // Dispose sets this flag before detaching the handler, so a callback already under way
            // when Dispose runs returns here without raising an alert.
            if (_disposed)
            {
                Logger.Info("EventLogMonitor already disposed");
                return;
            }
            try
            {
                using (var logEvent = ev.NewEvent["TargetInstance"] as ManagementBaseObject)
                {
                    if (logEvent != null)
                    {
                        var logfile = logEvent["Logfile"] != null ? logEvent["Logfile"].ToString() : string.Empty;
                        var sourceName = logEvent[SourceName] != null ? logEvent[SourceName].ToString() : string.Empty;
                        // Unlike log file and source, EventCode and Type are read without a null
                        // check; a null value throws here, and the catch below only logs the event
                        // as a warning.
                        var eventCode = logEvent[EventCode].ToString();
                        var eventType = logEvent["Type"].ToString();
                        var message = (string)logEvent["Message"] ?? string.Empty;

                        // If no message available, use InsertionStrings
                        if (string.IsNullOrEmpty(message))
                        {
                            var insertionStrings = logEvent["InsertionStrings"] as string[];
                            if (insertionStrings != null && insertionStrings.Length > 0)
                            {
                                // Empty entries are dropped before joining, so insertion strings {
                                // "disk", "", "full" } become the message "disk full".
                                message = string.Join(" ", insertionStrings.Where(s => !string.IsNullOrEmpty(s)).ToArray());
                            }
                        }

                        EventLogEventArrived(logfile, sourceName, eventCode, eventType, message);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "EventLogMonitor - EventArrived - Error occurred processing EventLog Event");
            }
        }

        private void EventLogEventArrived(string logname, string source, string eventCode, string eventType, string description)
        {
            try
            {
                var pass = false;

                Logger.Debug("EVENTLOGMONITOR - Logfile:'{0}' SourceName:'{1}' EventCode:'{2}'", logname, source, eventCode);
                // An event is considered only when its log name equals the configured LogName,
                // ignoring case, and its source passes Like against the configured Source;
                // otherwise pass stays false.
                if (!string.IsNullOrEmpty(logname) &&
                    logname.Equals(MonitorData.LogName, StringComparison.CurrentCultureIgnoreCase) &&
                    !string.IsNullOrEmpty(source) &&
                    source.Like(MonitorData.Source))
                {
                    // Each criterion stays null when either the configured pattern or the event's
                    // value is empty, so an empty event value skips that test instead of failing
                    // it.
                    bool? matchEventCode = null;
                    bool? matchEventType = null;
                    bool? matchDescription = null;

                    if (!string.IsNullOrEmpty(MonitorData.EventCode) && !string.IsNullOrEmpty(eventCode))
                    {
                        matchEventCode = eventCode.Matches(MonitorData.EventCode, RegexOptions.IgnoreCase);
                    }
                    if (!string.IsNullOrEmpty(MonitorData.EventType) && !string.IsNullOrEmpty(eventType))
                    {
                        matchEventType = eventType.Matches(MonitorData.EventType, RegexOptions.IgnoreCase);
                    }
                    if (!string.IsNullOrEmpty(MonitorData.Description) && !string.IsNullOrEmpty(description))
                    {
                        matchDescription = description.Matches(MonitorData.Description, RegexOptions.IgnoreCase);
                    }

                    // With no criterion tested the event is rejected, so a monitor with only log
                    // and source configured never alerts.
                    if (matchEventCode == null && matchEventType == null && matchDescription == null)
                    {
                        pass = false;
                    }
                    else
                    {
                        // Untested criteria count as true, so the result is the AND of the tested
                        // ones: with an EventCode pattern and a Description pattern set and
                        // EventType unset, an event must match both the code and the description.
                        pass = (matchEventCode ?? true) && (matchEventType ?? true) && (matchDescription ?? true);
                    }
                }

                // The alert time is when this process handled the event, not the entry's own
                // generated time.
                var timeGenerated = DateTime.Now;

                if (pass)
                {
                    // Ticket and email flags are false when no Response is configured.
                    var alert = new EventLogMonitorAlert(MonitorData.InstanceID, timeGenerated, MonitorSchedule.Startup, 0,
                        MonitorData.Severity, MonitorData.Response != null && MonitorData.Response.CreatesTicket,
                        MonitorData.Response != null && MonitorData.Response.SendsEmails, MonitorData.AutoResolveMinutes,
                        logname, source, eventCode, eventType, description);

                    AlertsQueue.Add(alert);
                    Logger.Info("{0}", alert);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "EventLogEventArrived");
            }
        }


        public override MonitorSchedule Execute()
        {
            return MonitorSchedule.Startup;
        }

        /// <summary>
        /// If the watcher could not be created, no handler is attached and this instance receives
        /// no events.
        /// </summary>
        public override void Initialize(IDictionary settings)
        {
            CreateWatcher();
            if (_watcher != null)
                _watcher.EventArrived += WatcherFiredHandler;
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                if (_watcher != null)
                {
                    _watcher.EventArrived -= WatcherFiredHandler;
                }
            }
        }

        public override string ToString()
        {
            // Invariant culture keeps the text the same whatever the machine's locale.
            return string.Format(CultureInfo.InvariantCulture,
                "EventLogMonitor - Log:'{0}' Source:'{1}' EventCode:{2} EventType:'{3}' Descr:'{4}'",
                MonitorData.LogName, MonitorData.Source, MonitorData.EventCode, MonitorData.EventType, MonitorData.Description);
        }

        public override bool CanSuspend
        {
            get {  return true; }
        }
    }
}
