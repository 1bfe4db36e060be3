/*
 * WMI details of running processes (Win32_Process), keyed by process id: the executable path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using NLog;

namespace WindowsAgent
{
    /// <summary>
    /// One process's executable path; GetAll fills a map of these, keyed by process id, from a
    /// single WMI query.
    /// </summary>
    internal class WmiNormalProcess
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public WmiNormalProcess(string pathName)
        {
            PathName = pathName;
        }

        public string PathName { get; private set; }

        public static Dictionary<int, WmiNormalProcess> GetAll()
        {
            var processes = new Dictionary<int, WmiNormalProcess>();

            // A failed query is logged and not thrown, so callers get whatever was collected
            // before the failure, possibly an empty dictionary.
            try
            {
                using (var searcher = new ManagementObjectSearcher("select ProcessId, ExecutablePath from Win32_Process"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementBaseObject process in collection)
                    {
                        // A null ExecutablePath is stored as the empty string, so PathName is
                        // never null for entries from GetAll.
                        var path = process["ExecutablePath"];
                        // The indexer, not Add, so a repeated ProcessId overwrites the entry
                        // instead of throwing.
                        processes[Convert.ToInt32(process["ProcessId"], CultureInfo.InvariantCulture)] = new WmiNormalProcess(path == null ? string.Empty : path.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Exception during process enumeration");
            }

            return processes;
        }
    }
}
