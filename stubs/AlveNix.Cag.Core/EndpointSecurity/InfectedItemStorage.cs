// Stand-in for the agent core's store of infected items, kept from the Kaspersky event log
// ("Event type", "Result\Name" and "Object" lines of each entry) and saved in the endpoint-security folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using AlveNix.Cag.Core.Util;

namespace AlveNix.Cag.Core.Agent.EndpointSecurity.KasperskyLab
{
    public sealed class InfectedItemStorage
    {
        private const string LogName = "Kaspersky Event Log";

        private readonly object m_lock = new object();
        private readonly List<InfectedItem> m_items = new List<InfectedItem>();
        private int m_lastIndex;

        /// <summary>Whether OnEntryWritten takes new entries.</summary>
        public bool ShouldReceiveEvents { get; set; }

        private static string FilePath => Path.Combine(AgentEnvironment.EndpointSecurityPath, "InfectedItems.txt");

        /// <summary>Loads the saved items: the last event index taken, then one "container, status, name, path" line (tabs) per item.</summary>
        public InfectedItemStorage Read()
        {
            if (File.Exists(FilePath))
            {
                string[] lines = File.ReadAllLines(FilePath);
                lock (m_lock)
                {
                    m_lastIndex = int.Parse(lines[0], CultureInfo.InvariantCulture);
                    m_items.AddRange(lines.Skip(1).Select(line => line.Split('\t')).Select(f => new InfectedItem
                    {
                        Container = (StoredItemContainer)Enum.Parse(typeof(StoredItemContainer), f[0]),
                        Status = (StoredItemStatus)Enum.Parse(typeof(StoredItemStatus), f[1]),
                        Name = f[2],
                        RestorePath = f[3]
                    }));
                }
            }
            return this;
        }

        public void Save()
        {
            lock (m_lock)
            {
                File.WriteAllLines(FilePath, new[] { m_lastIndex.ToString(CultureInfo.InvariantCulture) }
                    .Concat(m_items.Select(i => string.Join("\t", i.Container, i.Status, i.Name, i.RestorePath))));
            }
        }

        /// <summary>Takes the entries written since the last one taken.</summary>
        public void SynchronizeWithEventLog()
        {
            if (!EventLog.Exists(LogName))
            {
                return;
            }
            using (var log = new EventLog(LogName))
            {
                foreach (EventLogEntry entry in log.Entries)
                {
                    Add(entry);
                }
            }
        }

        public void OnEntryWritten(object sender, EntryWrittenEventArgs e)
        {
            if (ShouldReceiveEvents)
            {
                Add(e.Entry);
            }
        }

        public IEnumerable<InfectedItem> GetStoredItems(StoredItemContainer container, int startAt, int count)
        {
            lock (m_lock)
            {
                return m_items.Where(i => i.Container == container).Skip(startAt).Take(count).ToList();
            }
        }

        /// <summary>A detected object becomes a current item; a quarantined one moves to the quarantine; a deleted or disinfected one leaves.</summary>
        private void Add(EventLogEntry entry)
        {
            Dictionary<string, string> fields = KasperskyCommandLineConnectorBase.ParseOutput(entry.Message, "\n");
            string eventType = fields.GetValue("Event type", string.Empty).ToLowerInvariant();
            string path = fields.GetValue("Object", string.Empty);
            var item = new InfectedItem { Name = fields.GetValue(@"Result\Name", string.Empty), RestorePath = path };
            lock (m_lock)
            {
                if (entry.Index <= m_lastIndex)
                {
                    return;
                }
                m_lastIndex = entry.Index;
                if (path.Length == 0)
                {
                    return;
                }
                if (eventType.Contains("quarantine") || eventType.Contains("deleted") || eventType.Contains("disinfected"))
                {
                    m_items.RemoveAll(i => i.Container == StoredItemContainer.Current && i.RestorePath == path);
                    if (eventType.Contains("quarantine"))
                    {
                        item.Container = StoredItemContainer.Quarantine;
                        item.Status = StoredItemStatus.Removed;
                        m_items.Add(item);
                    }
                }
                else if (eventType.Contains("detected") && !m_items.Any(i => i.Container == StoredItemContainer.Current && i.RestorePath == path))
                {
                    item.Container = StoredItemContainer.Current;
                    item.Status = StoredItemStatus.Active;
                    m_items.Add(item);
                }
            }
        }
    }
}
