/*
 * The Windows audit: fills the values of an audit field from the source its AuditValues names, either a registry
 * value under HKLM or the instances of a WMI class in root\cimv2 (for Win32_Product: instance name = Name,
 * key = IdentifyingNumber, value = Version).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Microsoft.Win32;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class Audit : IAudit
    {
        /// <summary>Per WMI class, the properties giving an instance's name, key and value.</summary>
        private static readonly Dictionary<string, string[]> WmiFields = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Win32_Product", new[] { "Name", "IdentifyingNumber", "Version" } }
        };

        private ManagementScope _scope;

        public void Init()
        {
            _scope = new ManagementScope(@"root\cimv2");
            _scope.Connect();
        }

        public void AddInstances(AuditValues values)
        {
            if (values.RegistryKey != null)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(values.RegistryKey))
                {
                    var value = key == null ? null : key.GetValue(values.RegistryValueName);
                    if (value != null)
                        values.Values.Add(new AuditFieldValue(values.RegistryValueName, values.RegistryKey, Convert.ToString(value, CultureInfo.InvariantCulture)));
                }
                return;
            }

            string[] fields;
            if (!WmiFields.TryGetValue(values.WmiClass, out fields))
                throw new NotSupportedException(string.Format(CultureInfo.InvariantCulture, "Audit - no fields known for WMI class '{0}'", values.WmiClass));

            using (var searcher = new ManagementObjectSearcher(_scope, new SelectQuery(values.WmiClass)))
            using (var instances = searcher.Get())
            {
                foreach (ManagementBaseObject instance in instances)
                {
                    using (instance)
                    {
                        values.Values.Add(new AuditFieldValue(instance[fields[0]] as string, instance[fields[1]] as string, instance[fields[2]] as string));
                    }
                }
            }
        }
    }
}
