/*
 * Builds a DNS message in a growable byte list. Integers are appended big-endian, and names are
 * written as length-prefixed labels ending in a zero byte, without compression. Callers append
 * fields in wire order; ToArray returns a new array, so later writes do not change arrays already
 * taken.
 */
using System.Text;

namespace DnsServerSentinel.Core.Packets
{
    public class DnsPacketWriter
    {
        private readonly List<byte> _buffer;

        public DnsPacketWriter()
        {
            _buffer = new List<byte>();
        }

        public void WriteByte(byte value)
        {
            _buffer.Add(value);
        }

        public void WriteUInt16(ushort value)
        {
            _buffer.Add((byte)((value >> 8) & 0xFF));
            _buffer.Add((byte)(value & 0xFF));
        }

        public void WriteUInt32(uint value)
        {
            _buffer.Add((byte)((value >> 24) & 0xFF));
            _buffer.Add((byte)((value >> 16) & 0xFF));
            _buffer.Add((byte)((value >> 8) & 0xFF));
            _buffer.Add((byte)(value & 0xFF));
        }

        public void WriteBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            _buffer.AddRange(data);
        }

        public void WriteDomainName(string domainName)
        {
            if (string.IsNullOrWhiteSpace(domainName))
            {
                _buffer.Add(0);
                return;
            }

            // Drops surrounding whitespace and dots, so "example.com." encodes the same as
            // "example.com".
            var normalized = domainName.Trim().Trim('.');
            if (normalized.Length == 0)
            {
                _buffer.Add(0);
                return;
            }

            var labels = normalized.Split('.');
            foreach (var label in labels)
            {
                var labelBytes = Encoding.ASCII.GetBytes(label);
                // A label's length byte can only express up to 63, since its top two bits are
                // reserved for pointers.
                if (labelBytes.Length > 63)
                {
                    throw new InvalidOperationException("A DNS label cannot exceed 63 bytes.");
                }

                _buffer.Add((byte)labelBytes.Length);
                _buffer.AddRange(labelBytes);
            }

            _buffer.Add(0);
        }

        public byte[] ToArray()
        {
            return _buffer.ToArray();
        }
    }
}
