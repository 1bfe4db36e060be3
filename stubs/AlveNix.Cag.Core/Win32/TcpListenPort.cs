// Stand-in for the agent core's TcpListenPort: tells whether something listens on a TCP port
// reachable on the loopback (bound to a loopback or wildcard address).
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace AlveNix.Cag.Core.Win32
{
    public static class TcpListenPort
    {
        public static bool IsReady(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(e => e.Port == port && (IPAddress.IsLoopback(e.Address) || e.Address.Equals(IPAddress.Any) || e.Address.Equals(IPAddress.IPv6Any)));
        }
    }
}
