// Stand-in for the core's monitor alerts: what a monitor queues for the host to send to the server.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.ServiceProcess;

namespace AlveNix.Cag.Core.Agent
{
    public enum AlertStatus
    {
        Raised,
        Resolved
    }

    public abstract class MonitorAlert
    {
        protected MonitorAlert(DateTime timeTaken)
        {
            TimeTaken = timeTaken;
            AutoResolveCheckTime = timeTaken;
        }

        /// <summary>Takes the settings the server gets with the alert (instance, schedule, severity, response, auto-resolve); only the threshold is shown here.</summary>
        protected MonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes)
            : this(timeTaken)
        {
            Threshold = threshold;
        }

        public DateTime TimeTaken { get; set; }
        public float Threshold { get; private set; }
        public AlertStatus AlertStatus { get; set; }
        /// <summary>When the alert was raised; auto-resolve counts AutoResolveMinutes from here.</summary>
        public DateTime AutoResolveCheckTime { get; private set; }
        public string Diagnostics { get; set; }

        /// <summary>What the alert is about, in one line.</summary>
        protected abstract string Details { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} [{1}] {2:yyyy-MM-dd HH:mm:ss} {3}{4}", GetType().Name, AlertStatus, TimeTaken, Details,
                string.IsNullOrEmpty(Diagnostics) ? string.Empty : Environment.NewLine + Diagnostics);
        }
    }

    public class ServiceStatusMonitorAlert : MonitorAlert
    {
        public ServiceStatusMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, string serviceName, ServiceControllerStatus status)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            ServiceName = serviceName;
            Status = status;
        }

        public string ServiceName { get; private set; }
        public ServiceControllerStatus Status { get; set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "service '{0}' is {1}", ServiceName, Status); }
        }
    }

    public class EventLogMonitorAlert : MonitorAlert
    {
        public EventLogMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, string logName, string source, string eventCode, string eventType, string description)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            LogName = logName;
            Source = source;
            EventCode = eventCode;
            EventType = eventType;
            Description = description;
        }

        public string LogName { get; private set; }
        public string Source { get; private set; }
        public string EventCode { get; private set; }
        public string EventType { get; private set; }
        public string Description { get; private set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "log '{0}' source '{1}' event {2} type {3}: {4}", LogName, Source, EventCode, EventType, Description); }
        }
    }

    public class SoftwareMonitorAlert : MonitorAlert
    {
        public SoftwareMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, string productName, string productVersion, SoftwareStatus status)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            ProductName = productName;
            ProductVersion = productVersion;
            Status = status;
        }

        public string ProductName { get; private set; }
        public string ProductVersion { get; private set; }
        public SoftwareStatus Status { get; private set; }
        public string PrevProductVersion { get; set; }

        protected override string Details
        {
            get
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} '{1}' {2}{3}", Status, ProductName, ProductVersion,
                    string.IsNullOrEmpty(PrevProductVersion) ? string.Empty : " (was " + PrevProductVersion + ")");
            }
        }
    }

    public class SnmpPrinterMonitorAlert : MonitorAlert
    {
        public SnmpPrinterMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, IPAddress ipAddress, string macAddress, int markerIndex, int currentLevel)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            IpAddress = ipAddress;
            MacAddress = macAddress;
            MarkerIndex = markerIndex;
            CurrentLevel = currentLevel;
        }

        public IPAddress IpAddress { get; private set; }
        public string MacAddress { get; private set; }
        public int MarkerIndex { get; private set; }
        /// <summary>The marker's level in percent.</summary>
        public int CurrentLevel { get; set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "printer {0} ({1}) marker {2} at {3}% (threshold {4}%)", IpAddress, MacAddress, MarkerIndex, CurrentLevel, Threshold); }
        }
    }

    public class ESXiCustomMonitorAlert : MonitorAlert
    {
        /// <param name="diagnostics">The name of the sensor that is not normal.</param>
        public ESXiCustomMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, ResourceUsageType monitorType, string deviceUID, string diagnostics)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            MonitorType = monitorType;
            DeviceUID = deviceUID;
            Diagnostics = diagnostics;
        }

        public ResourceUsageType MonitorType { get; private set; }
        public string DeviceUID { get; private set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0} sensor not normal on '{1}'", MonitorType, DeviceUID); }
        }
    }

    public class SecurityCenterMonitorAlert : MonitorAlert
    {
        public SecurityCenterMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, float threshold, string productName, bool enabled, bool upToDate)
            : this(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes, productName,
                enabled ? (upToDate ? SecurityCenterStatus.On_UpToDate : SecurityCenterStatus.On_NotUpToDate)
                        : (upToDate ? SecurityCenterStatus.Off_UpToDate : SecurityCenterStatus.Off_NotUpToDate))
        {
        }

        public SecurityCenterMonitorAlert(int instanceId, DateTime timeTaken, MonitorSchedule schedule, float threshold, int severity,
            bool createsTicket, bool sendsEmails, int autoResolveMinutes, string productName, SecurityCenterStatus status)
            : base(instanceId, timeTaken, schedule, threshold, severity, createsTicket, sendsEmails, autoResolveMinutes)
        {
            ProductName = productName;
            Status = status;
        }

        public string ProductName { get; private set; }
        public SecurityCenterStatus Status { get; private set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "'{0}' is {1}", ProductName, Status); }
        }
    }

    public class CustomFieldsAlert : MonitorAlert
    {
        public CustomFieldsAlert(DateTime timeTaken, string[] fields)
            : base(timeTaken)
        {
            Fields = fields;
        }

        /// <summary>Custom1 to Custom5 in order; null where a value is not set.</summary>
        public string[] Fields { get; set; }

        protected override string Details
        {
            get { return string.Join(", ", Fields.Select((text, i) => string.Format(CultureInfo.InvariantCulture, "Custom{0}={1}", i + 1, text)).ToArray()); }
        }
    }

    public class LastLoggedInUserAlert : MonitorAlert
    {
        public LastLoggedInUserAlert(DateTime timeTaken, string userName)
            : base(timeTaken)
        {
            UserName = userName;
        }

        public string UserName { get; private set; }

        protected override string Details
        {
            get { return string.Format(CultureInfo.InvariantCulture, "user '{0}' logged in", UserName); }
        }
    }
}
