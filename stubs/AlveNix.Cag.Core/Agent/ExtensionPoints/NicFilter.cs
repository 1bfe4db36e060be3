// Stand-in for the core's NIC filter extension point: the platform picks the network adapter whose MAC identifies
// the device.
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Mono.Addins;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints
{
    [TypeExtensionPoint]
    public interface INicFilter
    {
        NICInfo Filter();
    }

    public class NICInfo
    {
        public string Name { get; set; }
        public byte[] MacAddress { get; set; }
        public string PnpDeviceId { get; set; }
    }

    public abstract class BaseNicFilter : INicFilter
    {
        protected static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public abstract NICInfo Filter();

        /// <summary>The MACs of the machine's physical adapters.</summary>
        protected abstract byte[][] PhysicalAddresses();

        /// <summary>The first Ethernet adapter that is physical, or null.</summary>
        protected NICInfo GetEthernetAdapter()
        {
            var physical = PhysicalAddresses();
            var adapter = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                .FirstOrDefault(nic => physical.Any(mac => mac.SequenceEqual(nic.GetPhysicalAddress().GetAddressBytes())));

            return adapter == null ? null : new NICInfo
            {
                Name = adapter.Description,
                MacAddress = adapter.GetPhysicalAddress().GetAddressBytes(),
                PnpDeviceId = adapter.Id
            };
        }
    }
}

namespace AlveNix.Cag.Core
{
    public static class DeviceIdConst
    {
        /// <summary>MACs that many machines share (unset, loopback and VPN/virtual adapters), so they identify no device.</summary>
        public static readonly IEnumerable<byte[]> KnownNonUniqueMac = new[]
        {
            new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, // not set
            new byte[] { 0x02, 0x00, 0x4C, 0x4F, 0x4F, 0x50 }, // Microsoft Loopback Adapter ("LOOP")
            new byte[] { 0x00, 0x05, 0x9A, 0x3C, 0x7A, 0x00 }, // Cisco AnyConnect virtual adapter
            new byte[] { 0x00, 0x50, 0x56, 0xC0, 0x00, 0x01 }, // VMware VMnet1 host adapter
            new byte[] { 0x00, 0x50, 0x56, 0xC0, 0x00, 0x08 }  // VMware VMnet8 host adapter
        };
    }
}
