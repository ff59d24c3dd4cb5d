/*
 * Reads a DNS message from a byte array through a forward-only cursor. Integers come out
 * big-endian, in network byte order, and domain names are decoded with support for compression
 * pointers. Every read checks bounds first and throws InvalidOperationException instead of reading
 * past the end, so a truncated packet fails with one exception type.
 */
using System.Text;

namespace DnsServerSentinel.Core.Packets
{
    public class DnsPacketReader
    {
        private readonly byte[] _buffer;

        public int Position { get; private set; }

        public DnsPacketReader(byte[] buffer)
        {
            _buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            Position = 0;
        }

        public byte ReadByte()
        {
            EnsureAvailable(1);
            return _buffer[Position++];
        }

        public ushort ReadUInt16()
        {
            EnsureAvailable(2);
            // Big-endian: the bytes 0x12 0x34 yield 0x1234.
            var value = (ushort)((_buffer[Position] << 8) | _buffer[Position + 1]);
            Position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            EnsureAvailable(4);
            var value = (uint)(
                (_buffer[Position] << 24) |
                (_buffer[Position + 1] << 16) |
                (_buffer[Position + 2] << 8) |
                _buffer[Position + 3]);
            Position += 4;
            return value;
        }

        /// <summary>
        /// Leaves Position just after the name as stored at the start point: past the zero byte for
        /// a plain name, or past the first two-byte pointer once compression is followed. Labels
        /// are joined with dots and lowercased, so the root name yields an empty string.
        /// </summary>
        public string ReadDomainName()
        {
            var labels = new List<string>();
            var returnPosition = Position;
            var jumped = false;
            var safetyCounter = 0;

            while (true)
            {
                // Caps the walk at 256 label or pointer steps, so a pointer cycle, such as a
                // pointer to itself, ends in an exception instead of looping forever.
                if (safetyCounter++ > 255)
                {
                    throw new InvalidOperationException("Invalid DNS name compression.");
                }

                EnsureAvailableAt(Position, 1);
                var length = _buffer[Position];

                if (length == 0)
                {
                    Position++;
                    break;
                }

                // Top two bits set mark a pointer whose low 14 bits are an offset from the packet
                // start; the bytes C0 0C point to offset 12. The target is not checked here, but
                // the next iteration's bounds check rejects an offset past the end.
                if ((length & 0xC0) == 0xC0)
                {
                    EnsureAvailableAt(Position, 2);
                    var pointer = ((_buffer[Position] & 0x3F) << 8) | _buffer[Position + 1];

                    if (!jumped)
                    {
                        // Only the first jump records where to resume; later pointers in a chain
                        // must not overwrite it.
                        returnPosition = Position + 2;
                    }

                    Position = pointer;
                    jumped = true;
                    continue;
                }

                Position++;
                EnsureAvailableAt(Position, length);
                var label = Encoding.ASCII.GetString(_buffer, Position, length);
                labels.Add(label);
                Position += length;
            }

            if (jumped)
            {
                Position = returnPosition;
            }

            return string.Join(".", labels).ToLowerInvariant();
        }

        private void EnsureAvailable(int count)
        {
            EnsureAvailableAt(Position, count);
        }

        /// <summary>
        /// Rejects a negative position and any read whose end would pass the buffer length.
        /// </summary>
        private void EnsureAvailableAt(int position, int count)
        {
            if (position < 0 || position + count > _buffer.Length)
            {
                throw new InvalidOperationException("Unexpected end of DNS packet.");
            }
        }
    }
}
