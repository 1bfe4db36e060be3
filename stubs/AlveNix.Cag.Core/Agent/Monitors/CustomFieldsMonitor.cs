// Stand-in for the core's custom-fields monitor: reports the values Custom1 to Custom5 under HKLM\SOFTWARE\AlveNix,
// read through the platform's audit, as one CustomFieldsAlert. The platform subclass gives the audit and decides
// when to check.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using AlveNix.Cag.Core.Agent.DomainObjects;
using AlveNix.Cag.Core.Agent.ExtensionPoints;

namespace AlveNix.Cag.Core.Agent
{
    public abstract class CustomFieldsMonitor : Monitor<MonitorData, CustomFieldsAlert>
    {
        private const string CustomFieldsKey = @"SOFTWARE\AlveNix";
        private string[] _lastFields;

        public abstract IAudit AuditInstance { get; }

        public override bool CanSuspend
        {
            get { return false; }
        }

        public override void Initialize(IDictionary settings)
        {
        }

        protected override void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Reads Custom1 to Custom5 through the audit. When they differ from the last check and any is set, queues a
        /// CustomFieldsAlert, or updates the one still queued.
        /// </summary>
        protected void CheckCustomFields(IAudit audit)
        {
            audit.Init();
            var fields = new string[5];
            for (var i = 0; i < fields.Length; i++)
            {
                var values = new AuditValues(AuditFieldId.CustomField, CustomFieldsKey, string.Format(CultureInfo.InvariantCulture, "Custom{0}", i + 1), null);
                audit.AddInstances(values);
                fields[i] = values.Select(v => v.Value).FirstOrDefault();
            }

            if (_lastFields != null && fields.SequenceEqual(_lastFields))
                return;
            _lastFields = fields;
            if (fields.All(f => f == null))
                return;

            if (AlertCount == 0)
            {
                AlertsQueue.Enqueue(new CustomFieldsAlert(DateTime.Now, fields));
            }
            else
            {
                var alert = (CustomFieldsAlert)AlertsQueue.Peek();
                alert.Fields = fields;
                alert.TimeTaken = DateTime.Now;
            }
            Logger.Information("{0}", AlertsQueue.Peek());
        }
    }
}
