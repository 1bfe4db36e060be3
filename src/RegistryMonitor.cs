/*
 * Watches the local machine's SOFTWARE\AlveNix registry key through WMI for changes to the values
 * Custom1 to Custom5 and turns what it finds into a custom-fields alert. Initialize builds and
 * starts the watcher. Each change event hands work to the main loop, and the busy flag lets only
 * one delayed scan be pending at a time, so a burst of events shares one scan. The scan reads the
 * values, deletes the ones it found, and then either enqueues a new alert or updates the alert
 * already queued. Dispose detaches and disposes the watcher, and Execute only reports whether that
 * has happened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.DomainObjects;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using Microsoft.Win32;
using Mono.Addins;
using System.Management;


namespace WindowsAgent
{
    /// <summary>
    /// Mono.Addins discovers this monitor through the /Core/Monitors extension path.
    /// </summary>
    [Extension("/Core/Monitors", Id = "{23A80F22-1E76-2F4A-5E3F-FE1AE88DDCC8}")]
    class RegistryMonitor : Monitor<MonitorData, CustomFieldsAlert>
    {
        /// <summary>
        /// Stays null if CreateWatcher fails, which is why Dispose checks it.
        /// </summary>
        private ManagementEventWatcher _watcher;
        /// <summary>
        /// Set once by Dispose. After that, events are rejected and Execute returns Retry.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// One entry is added per loop pass, so the result has five entries when the key exists and
        /// zero entries when it is missing. A missing value, or one that is not a string, gives
        /// null.
        /// </summary>
        private static string[] GetCustomFields()
        {
            string valueName = null;
            var customFields = new List<string>(5);

            // Opened writable because values are deleted after they are read.
            var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\AlveNix", true);
            try
            {
                if (key != null)
                {
                    for (int i = 0; i < 5; i++)
                    {
                        valueName = string.Format("Custom{0}", i + 1);
                        customFields.Add(key.GetValue(valueName) as string);
                        // Index i lines up with the entry just added. Only values that were found
                        // are deleted, so each one is reported once.
                        if (customFields[i] != null)
                            key.DeleteValue(valueName);
                    }
                }
            }
            finally
            {
                if (key != null)
                    key.Close();
            }
            return customFields.ToArray();
        }

        /// <summary>
        /// Set and cleared only inside tasks handed to MainLoop.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Runs on the watcher's event thread and does no scanning itself. Any exception, including
        /// the disposed check, is logged rather than rethrown.
        /// </summary>
        private void _watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().FullName);

                var getFields = new MainLoopTask(
                    delegate
                    {
                        // Example: if three events arrive together, the first schedules the scan
                        // and the next two only log. The scan then runs ten seconds later and
                        // picks up every write made in between.
                        if (!busy)
                        {
                            busy = true;
                            Logger.Information("Scheduling custom field scanner");
                            MainLoopTask task = delegate
                            {
                                Logger.Information("Running custom field scanner");
                                try
                                {
                                    string[] fields = GetCustomFields();

                                    // Also true for the empty array returned when the key is
                                    // missing, so no alert is raised.
                                    if (!fields.All(s => s == null))
                                    {
                                        Logger.Information("Adding custom fields from registry");
                                        int index = 1;
                                        foreach (var field in fields)
                                        {
                                            if (field != null)
                                                Logger.Information("Custom Field {0} - {1}", index, field);
                                            index++;
                                        }
                                        // At most one alert stays pending. A later scan overwrites
                                        // the queued alert's fields and time instead of adding a
                                        // second alert.
                                        if (AlertCount == 0)
                                        {
                                            AlertsQueue.Enqueue(new CustomFieldsAlert(DateTime.Now, fields));
                                        }
                                        else
                                        { //set the values to the existing alert
                                            var currentAlert = (CustomFieldsAlert)AlertsQueue.Peek();
                                            // The whole array is replaced, so a field absent from
                                            // this scan becomes null even if an earlier scan found
                                            // it.
                                            currentAlert.Fields = fields;
                                            currentAlert.TimeTaken = DateTime.Now;
                                        }
                                    }
                                }
                                finally
                                {
                                    // Cleared even if the scan throws, so later events can
                                    // schedule again.
                                    busy = false;
                                    Logger.Information("Ending custom field scanner");
                                }
                            };
                            MainLoop.QueueTimeout(task, TimeSpan.FromSeconds(10));
                        }
                        else
                        {
                            Logger.Information("Custom field scanner already scheduled");
                        }
                    }
                    );
                MainLoop.QueueWait(getFields);
            }
            catch (Exception error)
            {
                Logger.Warning("RegistryMonitor_OnWatchedEvent - " + error.Message);                
                Logger.Warning(error.StackTrace);
            }

        }
        public override MonitorSchedule Execute()
        {
            if (_disposed)
                return MonitorSchedule.Retry;

            return MonitorSchedule.NotRequired;
        }

        public override void Initialize(System.Collections.IDictionary settings)
        {
            CreateWatcher();
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (_watcher != null)
                {
                    _watcher.EventArrived -= _watcher_EventArrived;
                    _watcher.Dispose();
                }
                _disposed = true;
            }
        }

        string ValueNameQuery()
        {
            // Produces " AND (ValueName='Custom1' OR ValueName='Custom2' … OR
            // ValueName='Custom5')". The loop runs i from 2 to 5.
            var query = new StringBuilder(" AND (ValueName='Custom1'");
            for (int i = 2; i < 6; i++)
                query.Append(string.Format(" OR ValueName='Custom{0}'", i));
            query.Append(")");

            return query.ToString();
        }

        void CreateWatcher()
        {
            if (_watcher == null)
            {
                try
                {
                    ConnectionOptions connectionOptions = new ConnectionOptions();
                    connectionOptions.EnablePrivileges = true;
                    ManagementScope scope = new ManagementScope(ManagementPath.DefaultPath, connectionOptions);

                    // Backslashes are doubled for WQL inside the C# literal, so the query sees
                    // SOFTWARE\\AlveNix for the single-backslash path.
                    string queryString = "SELECT * FROM RegistryValueChangeEvent " +
                                            "WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                                            "AND KeyPath = 'SOFTWARE\\\\AlveNix'" + ValueNameQuery();

                    EventQuery query = new WqlEventQuery(queryString);
                    _watcher = new ManagementEventWatcher(scope, query);
                    _watcher.Start();
                    _watcher.EventArrived += _watcher_EventArrived;
                }
                catch (Exception error)
                {
                    // On failure _watcher stays null and the monitor raises no alerts.
                    Logger.Warning("RegistryMonitor - Failed to Start: {0}", error.Message);                
                }
            }
        }

        /// <summary>
        /// Returns false, so the monitor never reports that it can be suspended.
        /// </summary>
        public override bool CanSuspend
        {
            get { return false; }
        }

        public override string ToString()
        {
            return string.Format("RegistryMonitor - {0}", "CustomFields");
        }

    }
}
