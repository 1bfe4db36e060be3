// Stand-in for the agent core's SNMP client: SNMP v1 Get with one variable binding over
// UDP (BER-encoded), with timeouts and retries. The agent port is 161 unless CAG_SNMP_PORT says
// otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace AlveNix.Cag.Core.Util.Net
{
    /// <summary>SNMP v1 PDU types; the values are their BER tags.</summary>
    public enum SnmpType
    {
        getRequest = 0xA0,
        GetResponse = 0xA2
    }

    public class SNMPPacket
    {
        public SnmpType PacketType { get; set; }
        public string Community { get; set; }
        public string ObjectID { get; set; }
        /// <summary>int (INTEGER), string (OCTET STRING, dotted OID), uint (Counter, Gauge, TimeTicks); null for NULL.</summary>
        public object Value { get; set; }
        /// <summary>The error-status of a response (0 noError, 2 noSuchName, ...).</summary>
        public int Error { get; set; }

        internal byte[] Encode(int requestId)
        {
            var oid = ObjectID.Trim('.').Split('.').Select(a => uint.Parse(a, CultureInfo.InvariantCulture)).ToArray();
            var oidBytes = new List<byte> { (byte)(oid[0] * 40 + oid[1]) };
            foreach (var arc in oid.Skip(2))
            {
                var chunk = new List<byte> { (byte)(arc & 0x7F) };
                for (var rest = arc >> 7; rest > 0; rest >>= 7)
                {
                    chunk.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                }
                oidBytes.AddRange(chunk);
            }
            var varBind = Tlv(0x30, Tlv(0x06, oidBytes.ToArray()), Tlv(0x05));
            var pdu = Tlv((byte)PacketType, Integer(requestId), Integer(0), Integer(0), Tlv(0x30, varBind));
            return Tlv(0x30, Integer(0), Tlv(0x04, Encoding.UTF8.GetBytes(Community ?? string.Empty)), pdu);
        }

        /// <summary>Reads a GetResponse message; null for any other PDU.</summary>
        internal static SNMPPacket Decode(byte[] data, int length, out int requestId)
        {
            int pos = 0, start, len;
            requestId = 0;
            Read(data, ref pos, out start, out len);           // Message
            pos = start;
            Read(data, ref pos, out start, out len);           // version
            Read(data, ref pos, out start, out len);           // community
            var packet = new SNMPPacket { Community = Encoding.UTF8.GetString(data, start, len) };
            packet.PacketType = (SnmpType)Read(data, ref pos, out start, out len);
            if (packet.PacketType != SnmpType.GetResponse || start + len > length)
            {
                return null;
            }
            pos = start;
            Read(data, ref pos, out start, out len);
            requestId = (int)Number(data, start, len, true);
            Read(data, ref pos, out start, out len);
            packet.Error = (int)Number(data, start, len, true);
            Read(data, ref pos, out start, out len);           // error-index
            Read(data, ref pos, out start, out len);           // variable-bindings
            pos = start;
            Read(data, ref pos, out start, out len);           // first binding
            pos = start;
            Read(data, ref pos, out start, out len);
            packet.ObjectID = Oid(data, start, len);
            var tag = Read(data, ref pos, out start, out len);
            switch (tag)
            {
                case 0x02: packet.Value = (int)Number(data, start, len, true); break;
                case 0x04: packet.Value = Encoding.UTF8.GetString(data, start, len); break;
                case 0x06: packet.Value = Oid(data, start, len); break;
                case 0x41:
                case 0x42:
                case 0x43: packet.Value = (uint)Number(data, start, len, false); break;
            }
            return packet;
        }

        private static byte Read(byte[] data, ref int pos, out int start, out int length)
        {
            var tag = data[pos++];
            length = data[pos++];
            if ((length & 0x80) != 0)
            {
                var count = length & 0x7F;
                for (length = 0; count > 0; count--)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            start = pos;
            pos += length;
            return tag;
        }

        private static long Number(byte[] data, int start, int length, bool signed)
        {
            long value = signed && length > 0 && (data[start] & 0x80) != 0 ? -1 : 0;
            for (var i = 0; i < length; i++)
            {
                value = (value << 8) | data[start + i];
            }
            return value;
        }

        private static string Oid(byte[] data, int start, int length)
        {
            var first = Math.Min(data[start] / 40, 2);
            var arcs = new List<ulong> { (ulong)first, (ulong)(data[start] - first * 40) };
            ulong arc = 0;
            for (var i = start + 1; i < start + length; i++)
            {
                arc = (arc << 7) | (uint)(data[i] & 0x7F);
                if ((data[i] & 0x80) == 0)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return string.Join(".", arcs.Select(a => a.ToString(CultureInfo.InvariantCulture)).ToArray());
        }

        private static byte[] Integer(int value)
        {
            var bytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value)).ToList();
            while (bytes.Count > 1 && ((bytes[0] == 0 && bytes[1] < 0x80) || (bytes[0] == 0xFF && bytes[1] >= 0x80)))
            {
                bytes.RemoveAt(0);
            }
            return Tlv(0x02, bytes.ToArray());
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var header = new List<byte> { tag };
            if (content.Length < 0x80)
            {
                header.Add((byte)content.Length);
            }
            else
            {
                var length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(content.Length)).SkipWhile(b => b == 0).ToArray();
                header.Add((byte)(0x80 | length.Length));
                header.AddRange(length);
            }
            return header.Concat(content).ToArray();
        }
    }

    /// <summary>A UDP socket for SNMP requests; one request at a time.</summary>
    public class SNMPSocket : IDisposable
    {
        private static int Port => IpHelpers.PortFromEnvironment("CAG_SNMP_PORT", 161);
        private static int _lastRequestId = Environment.TickCount & 0xFFFF;
        private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public SNMPSocket()
        {
            SocketTimeout = 2000;
        }

        /// <summary>Milliseconds to wait for each reply.</summary>
        public int SocketTimeout { get; set; }

        /// <summary>
        /// Sends the request to ip and waits for the response with its request id, sending again
        /// up to retries times when none comes in time. Returns the response (the OID it names,
        /// its value and error status) or null when every attempt timed out.
        /// </summary>
        public SNMPPacket Send(string ip, SNMPPacket packet, int retries)
        {
            var requestId = Interlocked.Increment(ref _lastRequestId);
            var request = packet.Encode(requestId);
            var remote = new IPEndPoint(IPAddress.Parse(ip), Port);
            var buffer = new byte[65535];

            for (var attempt = 0; attempt <= retries; attempt++)
            {
                _socket.SendTo(request, remote);
                var deadline = DateTime.UtcNow.AddMilliseconds(SocketTimeout);
                int wait;
                while ((wait = (int)(deadline - DateTime.UtcNow).TotalMilliseconds) > 0 && _socket.Poll(wait * 1000, SelectMode.SelectRead))
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    var length = _socket.ReceiveFrom(buffer, ref from);
                    int replyId;
                    var reply = SNMPPacket.Decode(buffer, length, out replyId);
                    if (reply != null && replyId == requestId)
                    {
                        return reply;
                    }
                }
            }
            return null;
        }

        public void Dispose()
        {
            _socket.Close();
        }
    }
}
