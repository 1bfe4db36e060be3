/*
 * Picks the network adapter used for device identity from WMI. It prefers a PCI-bus adapter whose
 * MAC is not on the known non-unique list, and otherwise takes the base class's Ethernet choice.
 * It also supplies the base class with the MACs of physical, non-ROOT adapters. Each access to
 * WMINetworkAdapters runs a new WMI query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using AlveNix.Cag.Core;
using AlveNix.Cag.Core.Agent.ExtensionPoints;
using Mono.Addins;

namespace WindowsAgent
{
    [Extension]
    public class Win32NicFilter : BaseNicFilter
    {
        public override NICInfo Filter()
        {
            // Any WMI or parsing failure is logged and handled like finding no PCI adapter, so
            // Filter still returns the fallback.
            try
            {
                var pciAdapter = PCIAdapter();
                if (pciAdapter != null)
                    return pciAdapter;
            }
            catch (Exception e)
            {
                Logger.Info($"Could not filter nic for PCI - {e.Message}");
                Logger.Debug(e);
            }

            Logger.Info("No PCI nic found. Selecting first.");
            return GetEthernetAdapter();
        }

        private NICInfo PCIAdapter()
        {
            // The PNPDeviceID prefix test here is ordinal and case-sensitive, unlike the ROOT test
            // below.
            return WMINetworkAdapters
                .Where(x => x.GetPropertyValue("PNPDeviceID").ToString().StartsWith("PCI", StringComparison.Ordinal))
                .Select(ToNICInfo)
                .FirstOrDefault(x => !DeviceIdConst.KnownNonUniqueMac.Any(mac => mac.SequenceEqual(x.MacAddress)));
        }

        protected override byte[][] PhysicalAddresses()
        {
            return WMINetworkAdapters
                .Where(x => !x.GetPropertyValue("PNPDeviceID").ToString().StartsWith("ROOT", StringComparison.InvariantCultureIgnoreCase))
                .Where(x => x.GetPropertyValue("PhysicalAdapter").ToString().Equals("TRUE", StringComparison.InvariantCultureIgnoreCase))
                .Select(ReadMACAddress)
                .ToArray();
        }

        /// <summary>
        /// Adapters with no MACAddress string are dropped here, so later parsing never sees an
        /// empty value.
        /// </summary>
        private IEnumerable<ManagementObject> WMINetworkAdapters => new ManagementObjectSearcher(@"root\cimv2", "select * from Win32_NetworkAdapter")
            .Get()
            .OfType<ManagementObject>()
            .Where(x => !string.IsNullOrEmpty(x.GetPropertyValue("MACAddress") as string));

        private static NICInfo ToNICInfo(ManagementObject o) => new NICInfo
        {
            Name = o.GetPropertyValue("ProductName").ToString(),
            MacAddress = ReadMACAddress(o),
            PnpDeviceId = o.GetPropertyValue("PNPDeviceID").ToString()
        };

        /// <summary>
        /// Colons are stripped before PhysicalAddress.Parse; for example, "00:1A:2B:3C:4D:5E"
        /// becomes "001A2B3C4D5E" and then six bytes.
        /// </summary>
        private static byte[] ReadMACAddress(ManagementObject o) => PhysicalAddress.Parse(o.GetPropertyValue("MACAddress").ToString().Replace(":", string.Empty)).GetAddressBytes();
    }
}
