// Stand-in for the core's monitor configurations: what the server sets for each monitor instance, and the values
// that the monitors' data and alerts carry.
using System.Collections.Generic;
using System.Net;
using System.ServiceProcess;

namespace AlveNix.Cag.Core.Agent
{
    public class MonitorData
    {
        public int InstanceID { get; set; }
        public int Severity { get; set; }
        public bool Enabled { get; set; }
        /// <summary>What an alert of this monitor does at the server; null: nothing.</summary>
        public MonitorResponse Response { get; set; }
        /// <summary>Minutes after which a raised alert may resolve by itself; 0: never.</summary>
        public int AutoResolveMinutes { get; set; }
        /// <summary>Alert only once the threshold is passed (consecutive failing samples, or a change).</summary>
        public bool RespondOnThresholdOnly { get; set; }
        /// <summary>Failing samples tolerated before an alert.</summary>
        public int FailSampleCount { get; set; }
        public int ThreshHold { get; set; }
    }

    public class MonitorResponse
    {
        public bool CreatesTicket { get; set; }
        public bool SendsEmails { get; set; }
    }

    public class ServiceStatusMonitorData : MonitorData
    {
        /// <summary>A service name, or a LIKE pattern with % that binds the first matching service.</summary>
        public string ServiceName { get; set; }
        /// <summary>The service status that counts as failing.</summary>
        public ServiceControllerStatus AlertStatus { get; set; }
        public bool IgnoreDisabledService { get; set; }
        /// <summary>On a failing sample, start a stopped service or stop a running one.</summary>
        public bool TakeAction { get; set; }
    }

    public class EventLogMonitorData : MonitorData
    {
        public string LogName { get; set; }
        /// <summary>A LIKE pattern for the event source.</summary>
        public string Source { get; set; }
        /// <summary>Regular expressions for the event code, type and description; empty ones are not checked.</summary>
        public string EventCode { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
    }

    public enum SoftwareStatus
    {
        Install,
        Remove,
        Change
    }

    public class SoftwareMonitorData : MonitorData
    {
        /// <summary>A regular expression for the product names watched; empty: all products.</summary>
        public string ProductName { get; set; }
        /// <summary>The kinds of change that raise an alert.</summary>
        public List<SoftwareStatus> Status { get; set; } = new List<SoftwareStatus>();
    }

    public class SnmpPrinterMonitorData : MonitorData
    {
        public IPAddress IpAddress { get; set; }
        public string MacAddress { get; set; }
    }

    public enum ResourceUsageType
    {
        CustomEsxiDiskHealth,
        CustomEsxiFans,
        CustomEsxiPowerSupply
    }

    public class ESXiCustomMonitorData : MonitorData
    {
        public ResourceUsageType MonitorType { get; set; }
        public string DeviceUID { get; set; }
    }

    public enum SecurityCenterStatus
    {
        On_UpToDate,
        On_NotUpToDate,
        Off_UpToDate,
        Off_NotUpToDate
    }

    public class SecurityCenterMonitorData : MonitorData
    {
    }
}
