/*
 * Encoders turn single fields into byte arrays that ConcatBytes joins into a body, and
 * PrefixWithLength frames that body for a stream. In the other direction, ReadLengthPrefixedBytes
 * takes one framed body and DecodeFields splits it into fields in order. FindField returns the
 * first field with a given tag. Fixed 32- and 64-bit fields are skipped, and length-delimited data
 * above 262144 bytes is rejected.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Resources;

namespace AdbClient
{
    // Minimal protobuf wire support: scalar varint/string fields inside one outer length-delimited message each.
    internal static class ProtoWire
    {
        /// <summary>
        /// VarintValue is set only for wire type 0 and BytesValue only for type 2. Types 1 and 5
        /// are recorded with neither.
        /// </summary>
        internal sealed class WireField
        {
            internal int Tag;
            internal int WireType;
            internal ulong VarintValue;
            internal byte[] BytesValue;
        }

        // ---------- encoding ----------

        internal static byte[] ConcatBytes(params byte[][] fields)
        {
            using (var stream = new MemoryStream())
            {
                foreach (var f in fields)
                {
                    if (f != null)
                        stream.Write(f, 0, f.Length);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The key is the field number shifted left 3 with wire type 0. For example, field 1 with
        /// value 150 encodes as 08 96 01.
        /// </summary>
        internal static byte[] EncodeVarintField(int fieldNumber, ulong value)
        {
            using (var stream = new MemoryStream())
            {
                WriteVarint(stream, (ulong)((fieldNumber << 3) | 0));
                WriteVarint(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// A null value is still emitted as a zero-length field. For example, field 2 with bytes
        /// "hi" encodes as 12 02 68 69.
        /// </summary>
        internal static byte[] EncodeBytesField(int fieldNumber, byte[] value)
        {
            if (value == null)
                value = new byte[0];
            using (var stream = new MemoryStream())
            {
                WriteVarint(stream, (ulong)((fieldNumber << 3) | 2));
                WriteVarint(stream, (ulong)value.Length);
                stream.Write(value, 0, value.Length);
                return stream.ToArray();
            }
        }

        internal static byte[] EncodeStringField(int fieldNumber, string value)
        {
            return EncodeBytesField(fieldNumber, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        // ---------- decoding ----------

        internal static List<WireField> DecodeFields(byte[] data)
        {
            var list = new List<WireField>();
            using (var stream = new MemoryStream(data ?? new byte[0], false))
            {
                while (stream.Position < stream.Length)
                {
                    ulong fieldKey = ReadVarint(stream);
                    int wireType = (int)(fieldKey & 7UL);
                    // checked makes a tag beyond int.MaxValue throw OverflowException instead of
                    // wrapping.
                    int fieldNo = checked((int)(fieldKey >> 3));
                    if (fieldNo < 1)
                        throw new InvalidDataException(StringTable.CachedString128());
                    var item = new WireField { Tag = fieldNo, WireType = wireType };
                    switch (wireType)
                    {
                        case 0:
                            item.VarintValue = ReadVarint(stream);
                            break;
                        case 1:
                            Skip(stream, 8);
                            break;
                        case 2:
                            ulong len = ReadVarint(stream);
                            // Checking against the remaining bytes before allocating stops a
                            // corrupt length from reserving a large buffer.
                            if (len > 262144UL || len > (ulong)(stream.Length - stream.Position))
                                throw new InvalidDataException(StringTable.CachedString129());
                            item.BytesValue = ReadExactly(stream, checked((int)len));
                            break;
                        case 5:
                            Skip(stream, 4);
                            break;
                        default:
                            throw new InvalidDataException(StringTable.CachedString130() + wireType);
                    }
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Decodes all of data on every call and returns null when the tag is absent. Malformed
        /// data throws even if the tag appears earlier.
        /// </summary>
        internal static WireField FindField(byte[] data, int tag)
        {
            foreach (var item in DecodeFields(data))
            {
                if (item.Tag == tag)
                    return item;
            }
            return null;
        }

        // A top-level message is length-prefixed with a base-128 varint.
        internal static byte[] PrefixWithLength(byte[] message)
        {
            using (var memoryStream = new MemoryStream())
            {
                WriteVarint(memoryStream, (ulong)message.Length);
                memoryStream.Write(message, 0, message.Length);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// After the 262144 check the int cast keeps its value. A short stream throws
        /// EndOfStreamException.
        /// </summary>
        internal static byte[] ReadLengthPrefixedBytes(Stream stream)
        {
            ulong length = ReadVarint(stream);
            if (length > 262144UL)
                throw new InvalidDataException(StringTable.CachedString131());
            return ReadExactly(stream, (int)length);
        }

        /// <summary>
        /// Seven bits per byte, lowest first, with the high bit set on every byte but the last. For
        /// example, 300 becomes AC 02.
        /// </summary>
        private static void WriteVarint(Stream stream, ulong value)
        {
            while (value >= 128UL)
            {
                stream.WriteByte((byte)((value & 127UL) | 128UL));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        /// <summary>
        /// At most 10 bytes cover 64 bits, and an eleventh continuation throws. For example, AC 02
        /// gives 44 + (2 &lt;&lt; 7) = 300.
        /// </summary>
        private static ulong ReadVarint(Stream stream)
        {
            ulong value = 0;
            for (int i = 0; i < 10; i++)
            {
                int next = stream.ReadByte();
                if (next < 0)
                    throw new EndOfStreamException(StringTable.CachedString132());
                value |= (ulong)(next & 127) << (7 * i);
                if ((next & 128) == 0)
                    return value;
            }
            throw new InvalidDataException(StringTable.CachedString133());
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked. A return of 0 means the input
        /// ended early.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException(StringTable.CachedString134());
                offset += read;
            }
            return buffer;
        }

        /// <summary>
        /// Needs a seekable stream with a known Length, which the MemoryStream in DecodeFields
        /// provides.
        /// </summary>
        private static void Skip(Stream stream, int count)
        {
            if (stream.Length - stream.Position < count)
                throw new EndOfStreamException();
            stream.Position += count;
        }
    }
}
