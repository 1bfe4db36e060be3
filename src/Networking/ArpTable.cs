/*
 * Reads the system's IPv4 ARP cache through GetIpNetTable and returns it as address and MAC pairs.
 * GetEntries asks for the needed buffer size, fills an unmanaged buffer on a second call and
 * copies all rows out. It keeps only rows with a six-byte hardware address whose type is not 2,
 * then drops duplicate pairs and sorts by address. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using AlveNix.Cag.Core.Agent.Networking;
using AlveNix.Cag.Core.Util.Net;
using WindowsAgent.Win32;
using Mono.Addins;
using Network = WindowsAgent.Win32.NativeMethods.Network;

namespace WindowsAgent.Networking
{
    [Extension]
    class ArpTable : IArpTable
    {
        public IList<ArpEntry> GetEntries()
        {
            var entries = new List<ArpEntry>();
            var bytesNeeded = 0;
                        
            // A call without a buffer only reports the required size in bytesNeeded; an empty cache
            // reports no data and gives an empty list, and any other outcome than insufficient-buffer
            // is thrown as a Win32Exception.
            var result = Network.GetIpNetTable(IntPtr.Zero, ref bytesNeeded, false);

            if (result == NativeConstants.Network.ERROR_NO_DATA)
            {
                return entries;
            }

            if (result != NativeConstants.Network.ERROR_INSUFFICIENT_BUFFER)
            {
                throw new Win32Exception(result);
            }

            var buffer = IntPtr.Zero;

            try
            {
                buffer = Marshal.AllocCoTaskMem(bytesNeeded);
                result = Network.GetIpNetTable(buffer, ref bytesNeeded, false);

                if (result != NativeConstants.ERROR_SUCCESS)
                {
                    throw new Win32Exception(result);
                }

                // The buffer holds a 32-bit row count followed directly by the rows, so reading
                // starts one int in.
                var entryCount = Marshal.ReadInt32(buffer);
                var currentBuffer = new IntPtr(buffer.ToInt64() + Marshal.SizeOf(typeof(int)));

                Network.MIB_IPNETROW[] rows = new Network.MIB_IPNETROW[entryCount];

                for (int index = 0; index < entryCount; index++)
                {
                    rows[index] = (Network.MIB_IPNETROW)Marshal.PtrToStructure(
                        new IntPtr(currentBuffer.ToInt64() + (index * Marshal.SizeOf(typeof(Network.MIB_IPNETROW)))),
                        typeof (Network.MIB_IPNETROW));
                }

                for (int index = 0; index < entryCount; index++)
                {
                    // The address field holds the octets in network byte order, so on a
                    // little-endian host BitConverter returns them in the order IPAddress expects.
                    var address = new IPAddress(BitConverter.GetBytes(rows[index].dwAddr));

                    if ((rows[index].dwType != 2) && (rows[index].dwPhysAddrLen == NativeConstants.Network.MACAddressLengthInBytes))
                    {
                        var bytes = new byte[rows[index].dwPhysAddrLen];

                        bytes[0] = rows[index].mac0;
                        bytes[1] = rows[index].mac1;
                        bytes[2] = rows[index].mac2;
                        bytes[3] = rows[index].mac3;
                        bytes[4] = rows[index].mac4;
                        bytes[5] = rows[index].mac5;

                        var macAddress = string.Join(":", bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).ToArray());

                        entries.Add(new ArpEntry
                        {
                            Address = address,
                            MacAddress = macAddress
                        });
                    }
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
            }

            // Value equality of IPAddress and string makes identical pairs collapse; one address
            // seen with two MACs still yields two entries.
            return entries
                .GroupBy(a => new { a.Address, a.MacAddress }) // remove duplicate entries
                .Select(g => new ArpEntry { Address = g.Key.Address, MacAddress = g.Key.MacAddress })
                .OrderBy(a => a.Address.ToUInt32(true))
                .ToList();
        }
    }
}
