/*
 * An ICMP message as sent on and read from a raw socket: type, code, checksum, identifier,
 * sequence number and data, multi-byte fields in network order. GetBytes fills in the Internet
 * checksum; the parsing constructor reads a received packet starting after its IP header.
 */
using System;

namespace WindowsAgent
{
    public class IcmpMessage
    {
        private const int HeaderLength = 8;

        private readonly ushort _identifier;
        private readonly ushort _sequenceNumber;
        private readonly byte[] _data;

        public IcmpMessage(byte type, byte code, ushort identifier, ushort sequenceNumber, byte[] data)
        {
            Type = type;
            Code = code;
            _identifier = identifier;
            _sequenceNumber = sequenceNumber;
            _data = data ?? new byte[0];
        }

        // buffer holds length received bytes; the ICMP message starts at offset.
        public IcmpMessage(byte[] buffer, int offset, int length)
        {
            Type = buffer[offset];
            Code = buffer[offset + 1];
            _identifier = (ushort)((buffer[offset + 4] << 8) | buffer[offset + 5]);
            _sequenceNumber = (ushort)((buffer[offset + 6] << 8) | buffer[offset + 7]);
            _data = new byte[Math.Max(0, Math.Min(length, buffer.Length) - offset - HeaderLength)];
            Array.Copy(buffer, offset + HeaderLength, _data, 0, _data.Length);
        }

        public byte Type { get; private set; }

        public byte Code { get; private set; }

        public byte[] GetBytes()
        {
            var bytes = new byte[HeaderLength + _data.Length];
            bytes[0] = Type;
            bytes[1] = Code;
            bytes[4] = (byte)(_identifier >> 8);
            bytes[5] = (byte)_identifier;
            bytes[6] = (byte)(_sequenceNumber >> 8);
            bytes[7] = (byte)_sequenceNumber;
            Array.Copy(_data, 0, bytes, HeaderLength, _data.Length);

            // One's complement of the one's complement sum of the 16-bit words (RFC 1071).
            uint sum = 0;
            for (var i = 0; i < bytes.Length; i += 2)
            {
                sum += (uint)(bytes[i] << 8) + (i + 1 < bytes.Length ? bytes[i + 1] : 0u);
            }
            while ((sum >> 16) != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            var checksum = (ushort)~sum;
            bytes[2] = (byte)(checksum >> 8);
            bytes[3] = (byte)checksum;
            return bytes;
        }
    }

    /// <summary>
    /// ICMP message types.
    /// </summary>
    public enum Type : byte
    {
        EchoRequest = 8
    }

    /// <summary>
    /// ICMP codes; an echo request carries code 0.
    /// </summary>
    public enum Code : byte
    {
        EchoRequest = 0
    }
}
