// Stand-in for the agent core's network browse tree: a resource and the resources found under it.
using System.Collections.Generic;

namespace AlveNix.Cag.Core.Agent
{
    /// <summary>Called for each server found (and with null before each descent); false stops.</summary>
    public delegate bool NetworkResourceFoundEvent(NetworkResource resource, bool Cancel);

    public class NetworkResource : List<NetworkResource>
    {
        public string LocalName { get; set; }
        public string RemoteName { get; set; }
        public string Comment { get; set; }
    }
}
