// Stand-in for the agent core's network scan results: a device found on the local network and
// the printer form with its marker supplies.
using System.Collections.Generic;

namespace AlveNix.Cag.Core.Agent.DomainObjects
{
    public class NetworkDevice
    {
        public string IPAddress { get; set; }
        public string NetworkAddress { get; set; }
        public string SubnetMask { get; set; }
        public string MACAddress { get; set; }
        public string HostName { get; set; }
        public string DeviceType { get; set; }
        public string OSType { get; set; }
        public string Description { get; set; }
        public bool PingEnabled { get; set; }
        public bool SNMPEnabled { get; set; }
        public string SNMPObjectID { get; set; }
        public string SNMPPrivateEnterpriseNumber { get; set; }
        public string SNMPName { get; set; }
        public string SNMPContact { get; set; }
        public string SNMPLocation { get; set; }
        public string Uptime { get; set; }
    }

    public class PrinterNetworkDevice : NetworkDevice
    {
        public PrinterNetworkDevice()
        {
            PrinterMarkerSupplies = new List<MarkerSupply>();
        }

        public string Model { get; set; }
        public int PrintedPageCount { get; set; }
        public IList<MarkerSupply> PrinterMarkerSupplies { get; private set; }
    }

    /// <summary>One row of the Printer-MIB prtMarkerSuppliesTable.</summary>
    public class MarkerSupply
    {
        public int Index { get; set; }
        public int Class { get; set; }
        public int Type { get; set; }
        public string Description { get; set; }
        public int SupplyUnit { get; set; }
        public int MaxCapacity { get; set; }
        public int SuppliesLevel { get; set; }
    }
}
