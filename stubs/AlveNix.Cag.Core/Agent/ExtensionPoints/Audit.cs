// Stand-in for the core's audit extension point: the platform's audit collects the values of an audit field (installed
// software, custom fields...) from the source an AuditValues names, a WMI class or a registry value.
using System.Collections;
using System.Collections.Generic;
using Mono.Addins;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints
{
    [TypeExtensionPoint]
    public interface IAudit
    {
        /// <summary>Prepares the audit's sources; called before AddInstances.</summary>
        void Init();

        /// <summary>Adds to values.Values every instance its source holds.</summary>
        void AddInstances(AuditValues values);
    }

    public enum AuditFieldId
    {
        InstalledSoftware,
        CustomField
    }

    public class AuditFieldValue
    {
        public AuditFieldValue(string instanceName, string key, string value)
        {
            InstanceName = instanceName;
            Key = key;
            Value = value;
        }

        public string InstanceName { get; private set; }
        public string Key { get; private set; }
        public string Value { get; private set; }
    }

    /// <summary>The values of one audit field, and where they come from: a registry value under HKLM or a WMI class.</summary>
    public class AuditValues : IEnumerable<AuditFieldValue>
    {
        public AuditValues(AuditFieldId fieldId, string registryKey, string registryValueName, string wmiClass)
        {
            RegistryKey = registryKey;
            RegistryValueName = registryValueName;
            WmiClass = wmiClass;
            Values = new List<AuditFieldValue>();
        }

        public string RegistryKey { get; private set; }
        public string RegistryValueName { get; private set; }
        public string WmiClass { get; private set; }
        public IList<AuditFieldValue> Values { get; set; }

        public IEnumerator<AuditFieldValue> GetEnumerator()
        {
            return Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
