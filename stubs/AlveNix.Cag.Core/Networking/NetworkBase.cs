// Stand-in for the agent core's network service contracts: the INetwork the core resolves
// (SnmpPrinterMonitor asks it for MAC addresses), the ARP table source and the base class of
// the platform network service.
using System.Collections.Generic;
using System.Net;
using AlveNix.Cag.Core.Util.Net;
using Mono.Addins;

namespace AlveNix.Cag.Core.Agent.Networking
{
    [TypeExtensionPoint]
    public interface INetwork
    {
        NetworkResource Scan(string userName, string password, NetworkResourceFoundEvent callback);
        IEnumerable<NetworkResource> GetNetworkResources();
        string GetMacAddress(IPAddress ipAddress);
    }

    [TypeExtensionPoint]
    public interface IArpTable
    {
        IList<ArpEntry> GetEntries();
    }

    public abstract class NetworkBase : INetwork
    {
        protected NetworkBase(IArpTable arpTable)
        {
        }

        public abstract NetworkResource Scan(string userName, string password, NetworkResourceFoundEvent callback);

        public abstract IEnumerable<NetworkResource> GetNetworkResources();

        public abstract string GetMacAddress(IPAddress ipAddress);
    }
}
