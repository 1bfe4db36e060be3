/*
 * Watches the System event log for User32 records with ID 1073 or 1074 and raises ShutdownAbort or
 * Shutdown for each one. StartWatch must run first to create and enable the watcher, and a failure
 * there is only logged; StopWatch and Dispose both release it.
 */
using System;
using System.Diagnostics.Eventing.Reader;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using NLog;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class ShutdownWatcher : IShutdownWatcher, IDisposable
    {        
        public event EventHandler Shutdown;

        public event EventHandler ShutdownAbort;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public void StartWatch()
        {
            try
            {
                // The filter passes only IDs 1073 and 1074, so the else branch in the handler sees
                // only 1074.
                var eventQuery =
                    new EventLogQuery("System", PathType.LogName,
                        "*[System/Provider/@Name=\"User32\" and (System/EventID=1074 or System/EventID=1073)]");

                watcher = new EventLogWatcher(eventQuery);

                watcher.EventRecordWritten += (s, e) => { OnEventRecordWritten(e);};

                watcher.Enabled = true;

            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("StartWatch failed: {0}",ex.Message));
            }
        }
        
        public void StopWatch()
        {
            watcher?.Dispose();
        }
        
        private void OnEventRecordWritten(EventRecordWrittenEventArgs args)
        {         
           // A null record means reading failed, so EventException is logged and no event is
           // raised.
           if (args?.EventRecord != null)
           {
                // Shutdown was cancelled
                if (args.EventRecord.Id == 1073) 
                {
                    ShutdownAbort?.Invoke(null,null);
                }
                else
                {
                    // Both events are raised with a null sender and null args.
                    Shutdown?.Invoke(null,null);
                }
                
           }
           else
           {
               Logger.Error(string.Format("OnEventRecordWritten failed: {0}", args?.EventException));
           }
        }
        
        /// <summary>
        /// Stays null until StartWatch creates it, hence the null-conditional disposal.
        /// </summary>
        private EventLogWatcher watcher;

        public void Dispose()
        {
            watcher?.Dispose();
        }
    }
}
