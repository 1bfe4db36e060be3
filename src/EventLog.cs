/*
 * Lists the machine's event logs with their entry counts, and maps the agent's event levels to
 * image indexes, system entry types and display strings. The remaining classes are serializable
 * carriers for log entries and for paged log requests and responses.
 */
using System.Collections.Generic;
using System.Diagnostics;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class EventLog : IEventLog
    {
        /// <summary>
        /// Lazy iterator: a fresh list of logs is fetched each time the result is enumerated, and
        /// each log is read, wrapped and disposed only as the caller advances.
        /// </summary>
        public IEnumerable<EventLogInfoData> GetEventLogs()
        {
            foreach (var evtLog in System.Diagnostics.EventLog.GetEventLogs())
            {
                // some logs may not have Count...
                var count = 0;
                // Reading Entries can throw for some logs; the count then stays 0 instead of
                // aborting the whole listing.
                try
                {
                    count = evtLog.Entries.Count;
                }
                catch
                {
                    // some event logs might not have a count...
                }

                var evtLogInfoData = new EventLogInfoData(evtLog.Log, evtLog.LogDisplayName, count, 0);
                // Disposed before yielding because every value needed has already been copied into
                // evtLogInfoData.
                evtLog.Dispose();

                yield return evtLogInfoData;
            }
        }
    }

    public static class CagEventLogEntryLevelExtensions
    {
        /// <summary>
        /// Error, Critical and the kernel-power critical level share index 2. Any level not listed,
        /// such as Information, falls to 0.
        /// </summary>
        public static int AsImageIndex(this CagEventLogEntryLevel level)
        {
            switch (level)
            {
                case CagEventLogEntryLevel.FailureAudit:
                    return 4;
                case CagEventLogEntryLevel.SuccessAudit:
                    return 3;
                case CagEventLogEntryLevel.Error:
                case CagEventLogEntryLevel.Critical:
                case CagEventLogEntryLevel.MicrosoftWindowsKernelPowerCritical:
                    return 2;
                case CagEventLogEntryLevel.Warning:
                    return 1;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Levels with no direct system counterpart, including Other and any unlisted value, are
        /// reported as Error, so the result is always a defined entry type.
        /// </summary>
        public static EventLogEntryType AsSystemEventLog(this CagEventLogEntryLevel level)
        {
            switch (level)
            {
                case CagEventLogEntryLevel.Error:
                case CagEventLogEntryLevel.Critical:
                case CagEventLogEntryLevel.MicrosoftWindowsKernelPowerCritical:
                case CagEventLogEntryLevel.Other:
                    return EventLogEntryType.Error;
                case CagEventLogEntryLevel.Information:
                case CagEventLogEntryLevel.MicrosoftWindowsSecuritySSPInformation:
                    return EventLogEntryType.Information;
                case CagEventLogEntryLevel.Warning:
                    return EventLogEntryType.Warning;
                case CagEventLogEntryLevel.SuccessAudit:
                    return EventLogEntryType.SuccessAudit;
                case CagEventLogEntryLevel.FailureAudit:
                    return EventLogEntryType.FailureAudit;
                default:
                    return EventLogEntryType.Error;
            }
        }

        /// <summary>
        /// The two source-specific levels collapse to generic names; for example,
        /// MicrosoftWindowsSecuritySSPInformation yields "Information". Every other level except
        /// Other uses its enum name.
        /// </summary>
        public static string AsString(this CagEventLogEntryLevel level)
        {
            switch (level)
            {
                case CagEventLogEntryLevel.MicrosoftWindowsKernelPowerCritical:
                    return "Critical";
                case CagEventLogEntryLevel.MicrosoftWindowsSecuritySSPInformation:
                    return CagEventLogEntryLevel.Information.ToString();
                case CagEventLogEntryLevel.Other:
                    return "Invalid Level";
                default:
                    return level.ToString();
            }
        }
    }

    [System.Serializable]
    public class EventLogInfoEntry
    {
        public string Category { get; set; }
        public short CategoryNumber { get; set; }
        public byte[] Data { get; set; }
        /// <summary>
        /// Holds the agent's level rather than the system type; AsSystemEventLog, AsImageIndex and
        /// AsString convert it.
        /// </summary>
        public CagEventLogEntryLevel EntryType { get; set; }
        public int Index { get; set; }
        public long InstanceId { get; set; }
        public string MachineName { get; set; }
        public string Message { get; set; }

        public string[] ReplacementStrings { get; set; }

        public string Source { get; set; }

        public System.DateTime TimeGenerated { get; set; }

        public System.DateTime TimeWritten { get; set; }

        public string UserName { get; set; }
    }

    [System.Serializable]
    public class EventLogRequest
    {
        public EventLogRequestType RequestType { get; set; }
        public string Log { get; set; }
        public int From { get; set; }
        public int To { get; set; }
        public bool Filtered { get; set; }
        public EventLogEntryType FilterBy { get; set; }
        public int MaxPageSize { get; set; }
    }

    [System.Serializable]
    public class EventLogResponse
    {
        public IEnumerable<EventLogInfoData> EventLogs { get; set; }
        public IEnumerable<EventLogInfoEntry> EventLogEntrys { get; set; }

        public int From { get; set; }
        public int To { get; set; }
    }
}
