/*
 * Picks one network adapter from WMI's Win32_NetworkAdapter list and returns its product name, MAC
 * bytes and PnP device id.
 */
using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class NicFilter : INicFilter
    {
        public NICInfo Filter()
        {
            // The searcher and its results are disposed when Filter returns, so values are read
            // out as strings and bytes first.
            using (var searcher = new ManagementObjectSearcher("root\\cimv2", "select * from Win32_NetworkAdapter"))
            using (var adapters = searcher.Get())
            {
                // An adapter passes only with a nonempty MAC, a PNPDeviceID starting with "PCI"
                // (case-sensitive), and MAC bytes matching no KnownNonUniqueMac entry; colons are
                // stripped so Parse gets plain hex.
                var effective = adapters
                    .OfType<ManagementObject>()
                    .Where(x => !string.IsNullOrEmpty(x.GetPropertyValue("MACAddress") as string))
                    .Where(x => x.GetPropertyValue("PNPDeviceID").ToString().StartsWith("PCI", StringComparison.Ordinal))
                    .Select(x => new NICInfo
                        {
                            Name = x.GetPropertyValue("ProductName").ToString(),
                            MacAddress = PhysicalAddress.Parse(x.GetPropertyValue("MACAddress").ToString().Replace(":", string.Empty)).GetAddressBytes(),
                            PnpDeviceId = x.GetPropertyValue("PNPDeviceID").ToString()
                        })
                    .Where(nic => DeviceIdConst.KnownNonUniqueMac.All(
                        mac => !mac.SequenceEqual(nic.MacAddress)
                    ))
                    .FirstOrDefault();
                
                // Null when no adapter passes; otherwise the first match in WMI enumeration order.
                return effective;
            }
        }
    }
}
