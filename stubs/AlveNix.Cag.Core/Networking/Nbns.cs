// Stand-in for the agent core's NetBIOS name service client: a node status (NBSTAT) query for
// the wildcard name, read back as the node's computer name and MAC address. The default port is
// 137 unless CAG_NBNS_PORT says otherwise.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AlveNix.Cag.Core.Util.Net
{
    public class NBNSData
    {
        /// <summary>The first unique name with suffix 0x00 in the node's name table.</summary>
        public string NetbiosComputer { get; set; }
        /// <summary>The unit id after the name table, as 00:1A:2B:3C:4D:5E.</summary>
        public string MacAddress { get; set; }
    }

    public class NBNS
    {
        private static int Port => IpHelpers.PortFromEnvironment("CAG_NBNS_PORT", 137);
        private const int Timeout = 1000;

        public NBNSData SendNBNSPacket(string ip)
        {
            return SendNBNSPacket(ip, Port);
        }

        /// <summary>Null when no answer comes within a second.</summary>
        public NBNSData SendNBNSPacket(string ip, int port)
        {
            var id = (ushort)Environment.TickCount;
            // Header (id, flags 0, one question), the encoded name "*" padded with NULs, NBSTAT, IN.
            var request = new byte[50];
            request[0] = (byte)(id >> 8);
            request[1] = (byte)id;
            request[5] = 1;
            request[12] = 0x20;
            for (var i = 0; i < 16; i++)
            {
                var c = i == 0 ? '*' : 0;
                request[13 + 2 * i] = (byte)('A' + (c >> 4));
                request[14 + 2 * i] = (byte)('A' + (c & 0x0F));
            }
            request[47] = 0x21;
            request[49] = 0x01;

            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(request, new IPEndPoint(IPAddress.Parse(ip), port));
                var data = new byte[2048];
                var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
                int wait;
                while ((wait = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0 && socket.Poll(wait * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    socket.ReceiveFrom(data, ref from);
                    // A response (QR bit) to our id with an answer record.
                    if (data[0] == request[0] && data[1] == request[1] && (data[2] & 0x80) != 0 && data[7] > 0)
                    {
                        return Parse(data);
                    }
                }
            }
            return null;
        }

        private static NBNSData Parse(byte[] data)
        {
            // Skip the answer's name (labels or a compression pointer), type, class, TTL, RDLENGTH.
            var pos = 12;
            while (data[pos] != 0)
            {
                if ((data[pos] & 0xC0) == 0xC0)
                {
                    pos++;
                    break;
                }
                pos += data[pos] + 1;
            }
            pos += 1 + 10;

            var result = new NBNSData();
            var count = data[pos++];
            for (var i = 0; i < count; i++, pos += 18)
            {
                var suffix = data[pos + 15];
                var group = (data[pos + 16] & 0x80) != 0;
                if (result.NetbiosComputer == null && suffix == 0 && !group)
                {
                    result.NetbiosComputer = Encoding.ASCII.GetString(data, pos, 15).TrimEnd(' ', '\0');
                }
            }
            result.MacAddress = string.Join(":", data.Skip(pos).Take(6).Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).ToArray());
            return result;
        }
    }
}
