// Stand-in for the agent core's network extension point, filled by an add-in's [Extension]
// class (the root WindowsNetwork).
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using Mono.Addins;
using AlveNix.Cag.Core.Agent.DomainObjects;

namespace AlveNix.Cag.Core.Agent.ExtensionPoints
{
    [TypeExtensionPoint]
    public interface INetwork
    {
        NetworkResource Scan(string userName, string password);
        NetworkResource Scan(string userName, string password, NetworkResourceFoundEvent callback);
        IEnumerable<NetworkResource> GetNetworkResources();
        IList<NetworkDevice> ScanNetworkDevices(int scanSizeLimit, int returnLimit, int arpRefreshWaittime, int snmpRetryCount);
        NetworkInterfaceType GetNetworkConnectionType(IPAddress seedAddress);
        IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask);
        IPAddress GetSubnetMask(IPAddress seedAddress);
        IEnumerable<IPAddress> GetAllNetworkInterfaceIpAddresses();
        void CancelNetworkScanner();
    }
}
