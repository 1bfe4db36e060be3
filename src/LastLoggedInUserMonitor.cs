/*
 * Raises an alert when the user reported by Win32_ComputerSystem changes. Initialize creates a
 * per-instance WMI watcher for modifications of that class and attaches _watcher_EventArrived. The
 * handler compares the UserName with the last one seen, queues an alert and notifies an
 * IMellalioProcess resolved from the TinyIoC container. Dispose detaches and disposes the watcher,
 * after which Execute returns Suspend.
 */
using System;
using System.Collections;
using System.Management;
using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Util;
using Mono.Addins;
using NLog;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{9C71FE51-B3B0-4A1A-A7E7-4711683FAFF4}")]
    internal class LastLoggedInUserMonitor : Monitor
    {
        private ManagementEventWatcher _watcher;
        private string _lastLoggedInUser;
        private bool _disposed;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        private void _watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // The throw is caught by this method's own catch, so an event arriving after
                // Dispose is logged as a warning and ignored.
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }

                var instance = e.NewEvent["TargetInstance"] as ManagementBaseObject;
                if (instance != null)
                {
                    var user = instance["UserName"] as string;

                    // Nothing happens unless RespondOnThresholdOnly is set and a user name is
                    // present, so events with no logged-in user leave _lastLoggedInUser unchanged.
                    if (MonitorData.RespondOnThresholdOnly && !string.IsNullOrEmpty(user))
                    {
                        // Ordinal, case-sensitive comparison; _lastLoggedInUser starts null, so
                        // the first non-empty user seen after start raises an alert.
                        if (string.CompareOrdinal(_lastLoggedInUser, user) != 0)
                        {
                            _lastLoggedInUser = user;
                            var alert = new LastLoggedInUserAlert(DateTime.Now, _lastLoggedInUser);
                            AlertsQueue.Add(alert);
                            Logger.Info(alert);

                            // The notification is skipped when no IMellalioProcess is registered
                            // in the container.
                            var process = TinyIoC.TinyIoCContainer.Current.ResolveOrDefault<IMellalioProcess>();
                            if (process != null)
                                process.UserChanged(user);
                        }
                        else
                        {
                            // A modification that reports the same user empties the whole alert
                            // queue.
                            AlertsQueue.Clear();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "LastLoggedInUserMonitor_OnWatchedEvent");
            }
        }

        public override MonitorSchedule Execute()
        {
            if (_disposed)
                return MonitorSchedule.Suspend;
        
            return MonitorSchedule.Startup;
        }

        public override void Initialize(IDictionary settings)
        {
            // CreateWatcher has no catch, so a WMI failure propagates out of Initialize before the
            // handler is attached.
            CreateWatcher();
            _watcher.EventArrived += _watcher_EventArrived;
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

        private void CreateWatcher()
        {
            if (_watcher == null)
            {
                var connectionOptions = new ConnectionOptions();
                connectionOptions.EnablePrivileges = true;

                var scope = new ManagementScope(ManagementPath.DefaultPath, connectionOptions);

                // Polls every three seconds for modified Win32_ComputerSystem instances.
                var query = new WqlEventQuery(
                    "__InstanceModificationEvent",
                    new TimeSpan(0, 0, 3),
                    "TargetInstance isa \"Win32_ComputerSystem\"");

                _watcher = new ManagementEventWatcher(scope, query);
                _watcher.Start();
            }
        }

        public override bool CanSuspend
        {
            get { return false; }
        }

        public override string ToString()
        {
            return "LastLoggedInUserMonitor";
        }
    }
}
