/*
 * Stand-in for a network printer. Answers SNMP v1 GetRequest (community "public")
 * for the Printer-MIB prtMarkerSuppliesTable columns 1.3.6.1.2.1.43.11.1.1.{2 index, 8 max
 * capacity, 9 level}.1.{marker}, and NBNS node status queries, on 127.0.0.1. Ports come from
 * CAG_SNMP_PORT (default 161) and CAG_NBNS_PORT (default 137). The state file named on the
 * command line is re-read for every request, so a test can change it between polls:
 *   name PRINTER1
 *   mac 00:11:22:33:44:55
 *   marker 1 200 30        (index, max capacity, level)
 * Usage: mono Printer.exe STATEFILE
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Printer
{
    internal static class Program
    {
        private static string _stateFile;

        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Printer.exe STATEFILE");
                return 2;
            }
            _stateFile = args[0];
            var snmp = Open("CAG_SNMP_PORT", 161);
            var nbns = Open("CAG_NBNS_PORT", 137);
            new Thread(() => Serve(nbns, AnswerNbns)) { IsBackground = true }.Start();
            Console.WriteLine("Printer listening on 127.0.0.1: SNMP {0}, NBNS {1}", ((IPEndPoint)snmp.LocalEndPoint).Port, ((IPEndPoint)nbns.LocalEndPoint).Port);
            Serve(snmp, AnswerSnmp);
            return 0;
        }

        private static Socket Open(string variable, int defaultPort)
        {
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable(variable), NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                port = defaultPort;
            }
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            return socket;
        }

        private static void Serve(Socket socket, Func<byte[], byte[]> answer)
        {
            var buffer = new byte[2048];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                var length = socket.ReceiveFrom(buffer, ref from);
                try
                {
                    var reply = answer(buffer.Take(length).ToArray());
                    if (reply != null)
                    {
                        socket.SendTo(reply, from);
                    }
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Printer: bad request from {0}: {1}", from, e.Message);
                }
            }
        }

        private static string[][] State()
        {
            return File.ReadAllLines(_stateFile)
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length > 1)
                .ToArray();
        }

        // ---- SNMP v1 ----

        private static byte[] AnswerSnmp(byte[] request)
        {
            var message = Children(request, 0, request.Length).Single();
            var fields = Children(request, message.Item2, message.Item3);
            var pdu = fields[2];
            // Only an SNMPv1 GetRequest with community public gets an answer; GetNextRequest and
            // SetRequest go unanswered, so the supplies table cannot be walked as an SNMP agent
            // would allow.
            if (Integer(request, fields[0]) != 0 || Encoding.ASCII.GetString(request, fields[1].Item2, fields[1].Item3) != "public" || pdu.Item1 != 0xA0)
            {
                return null;
            }
            var pduFields = Children(request, pdu.Item2, pdu.Item3);
            // A request with more than one variable binding throws here and gets no reply, while
            // an SNMP agent answers every binding of a GetRequest.
            var binding = Children(request, pduFields[3].Item2, pduFields[3].Item3).Single();
            var oidField = Children(request, binding.Item2, binding.Item3)[0];
            var oid = string.Join(".", DecodeOid(request, oidField.Item2, oidField.Item3));

            var mib = new Dictionary<string, int>();
            // Only the index, max capacity and level columns exist here; other
            // prtMarkerSuppliesTable columns, such as the description, give noSuchName.
            foreach (var f in State().Where(f => f[0] == "marker" && f.Length == 4))
            {
                var index = uint.Parse(f[1], CultureInfo.InvariantCulture);
                mib["1.3.6.1.2.1.43.11.1.1.2.1." + index] = (int)index;
                mib["1.3.6.1.2.1.43.11.1.1.8.1." + index] = int.Parse(f[2], CultureInfo.InvariantCulture);
                mib["1.3.6.1.2.1.43.11.1.1.9.1." + index] = int.Parse(f[3], CultureInfo.InvariantCulture);
            }

            int found;
            var hit = mib.TryGetValue(oid, out found);
            // noSuchName (2) at index 1 with the asked OID and NULL when there is nothing to give.
            var value = hit ? Tlv(0x02, IntegerBytes(found)) : Tlv(0x05);
            var varBind = Tlv(0x30, Raw(request, oidField), value);
            var response = Tlv(0xA2, Raw(request, pduFields[0]), Tlv(0x02, IntegerBytes(hit ? 0 : 2)), Tlv(0x02, IntegerBytes(hit ? 0 : 1)), Tlv(0x30, varBind));
            return Tlv(0x30, Raw(request, fields[0]), Raw(request, fields[1]), response);
        }

        // (tag, content start, content length) of each element between start and start + length.
        private static List<Tuple<byte, int, int>> Children(byte[] data, int start, int length)
        {
            var result = new List<Tuple<byte, int, int>>();
            for (var pos = start; pos < start + length;)
            {
                var tag = data[pos++];
                int len = data[pos++];
                if ((len & 0x80) != 0)
                {
                    var count = len & 0x7F;
                    for (len = 0; count > 0; count--)
                    {
                        len = (len << 8) | data[pos++];
                    }
                }
                result.Add(Tuple.Create(tag, pos, len));
                pos += len;
            }
            return result;
        }

        private static byte[] Raw(byte[] data, Tuple<byte, int, int> element)
        {
            return Tlv(element.Item1, data.Skip(element.Item2).Take(element.Item3).ToArray());
        }

        private static long Integer(byte[] data, Tuple<byte, int, int> element)
        {
            long value = (data[element.Item2] & 0x80) != 0 ? -1 : 0;
            for (var i = 0; i < element.Item3; i++)
            {
                value = (value << 8) | data[element.Item2 + i];
            }
            return value;
        }

        private static byte[] IntegerBytes(int value)
        {
            var bytes = new List<byte>();
            long v = value;
            do
            {
                bytes.Insert(0, (byte)v);
                v >>= 8;
            }
            while (!((v == 0 && bytes[0] < 0x80) || (v == -1 && bytes[0] >= 0x80)));
            return bytes.ToArray();
        }

        private static uint[] DecodeOid(byte[] data, int start, int length)
        {
            var arcs = new List<uint> { (uint)data[start] / 40, (uint)data[start] % 40 };
            uint arc = 0;
            for (var i = start + 1; i < start + length; i++)
            {
                arc = (arc << 7) | (uint)(data[i] & 0x7F);
                if (data[i] < 0x80)
                {
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return arcs.ToArray();
        }

        private static byte[] Tlv(byte tag, params byte[][] parts)
        {
            var content = parts.SelectMany(p => p).ToArray();
            var length = content.Length < 0x80
                ? new[] { (byte)content.Length }
                : new[] { (byte)0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        // ---- NBNS node status (RFC 1002 4.2.17/4.2.18) ----

        private static byte[] AnswerNbns(byte[] request)
        {
            // Only a node status question: 12-byte header, 34-byte name, type 0x21, class 1.
            if (request.Length < 50 || (request[2] & 0x80) != 0 || request[46] != 0 || request[47] != 0x21)
            {
                return null;
            }
            var state = State();
            var name = state.Where(f => f[0] == "name").Select(f => f[1]).FirstOrDefault() ?? "PRINTER";
            var mac = state.Where(f => f[0] == "mac").Select(f => f[1].Split(':', '-').Select(b => Convert.ToByte(b, 16)).ToArray()).First();

            var reply = new List<byte> { request[0], request[1], 0x84, 0x00, 0, 0, 0, 1, 0, 0, 0, 0 };
            reply.AddRange(request.Skip(12).Take(34));
            reply.AddRange(new byte[] { 0, 0x21, 0, 1, 0, 0, 0, 0 });
            var suffixes = new[] { (byte)0x00, (byte)0x20 };
            var rdLength = 1 + 18 * suffixes.Length + 46;
            reply.Add((byte)(rdLength >> 8));
            reply.Add((byte)rdLength);
            reply.Add((byte)suffixes.Length);
            foreach (var suffix in suffixes)
            {
                reply.AddRange(Encoding.ASCII.GetBytes(name.ToUpperInvariant().PadRight(15).Substring(0, 15)));
                reply.Add(suffix);
                reply.AddRange(new byte[] { 0x04, 0x00 }); // unique, B-node, active
            }
            reply.AddRange(mac);
            // All statistics after the MAC address are zero here, while a real node reports its
            // counters.
            reply.AddRange(new byte[40]);
            return reply.ToArray();
        }
    }
}
