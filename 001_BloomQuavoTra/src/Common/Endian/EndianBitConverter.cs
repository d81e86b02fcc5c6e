/*
 * Converts 16- and 32-bit integers to and from big-endian bytes through BinaryPrimitives. The
 * methods use no instance state, so the shared BigEndian instance can serve every caller.
 */
using System;
using System.Buffers.Binary;

namespace Bloom.QuavoTra.Common.Endian
{
    /// <summary>
    /// Reads and writes integers in a fixed byte order; BigEndian is the network order.
    /// </summary>
    public class EndianBitConverter
    {
        public static readonly EndianBitConverter BigEndian = new EndianBitConverter();

        /// <summary>
        /// Writes only the first 2 bytes (4 for the int overload), so 0x1234 becomes 0x12 0x34. A
        /// span shorter than that makes BinaryPrimitives throw ArgumentOutOfRangeException.
        /// </summary>
        public void ConvertToBytes(Span<byte> buffer, ushort value)
        {
            BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
        }

        public void ConvertToBytes(Span<byte> buffer, int value)
        {
            BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        }

        public ushort ToUInt16(Span<byte> buffer)
        {
            return BinaryPrimitives.ReadUInt16BigEndian(buffer);
        }

        public uint ToUInt32(Span<byte> buffer)
        {
            return BinaryPrimitives.ReadUInt32BigEndian(buffer);
        }
    }
}
