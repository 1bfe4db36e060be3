/*
 * Runs a custom-field check against a fresh audit whenever the watched key changes, and once on
 * the first scheduled Execute. Initialize subscribes the handler and Dispose(true) unsubscribes
 * it. The handler defers the check by ten seconds on the main loop, and a busy flag drops further
 * notifications until that check finishes.
 */
using System;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using AlveNix.Cag.Core.Agent;
using System.Collections;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension("/Core/Monitors", Id = "{4170CA35-42B8-4188-BC6B-E92C80C89CA6}")]
    internal class CustomFieldsMonitor : AlveNix.Cag.Core.Agent.CustomFieldsMonitor
    {
        /// <summary>
        /// Cleared on the first Execute so the initial check runs just once.
        /// </summary>
        private volatile bool executeOnce = true;
        private volatile bool busy = false;
        public override IAudit AuditInstance
        {
            get { return new Audit(); }
        }

        public override MonitorSchedule Execute()
        {
            if (Disposed)
                return MonitorSchedule.Default;

            if (executeOnce)
            {
                executeOnce = false;
                RegChangedHandler(null, EventArgs.Empty);
            }

            // After the first call the monitor asks not to be rescheduled; later checks come only
            // from change notifications.
            return MonitorSchedule.Stop;
        }

        public override void Initialize(IDictionary settings)
        {
            base.Initialize(settings);
            AlveNixKeyWatcher.Subscribe(RegChangedHandler);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                AlveNixKeyWatcher.Unsubscribe(RegChangedHandler);
            }
        }

        void RegChangedHandler(object sender, EventArgs args)
        {
            if (Disposed || busy)
                return;

            busy = true;

            MainLoop.QueueTimeout(() =>
            {
                try
                {
                    CheckCustomFields(AuditInstance);
                }
                finally
                {
                    // Reset in finally so a check that throws does not block every later
                    // notification.
                    busy = false;
                }
            }, TimeSpan.FromSeconds(10));
        }
    }
}
