/*
 * Checks that ProtoWire encodes and decodes protobuf-style fields and length-prefixed messages
 * read from a stream. It also checks that malformed or oversized input throws an exception instead
 * of yielding fields.
 */
using System;
using System.IO;
using System.Text;
using AdbClient;
using Xunit;

namespace CleanShieldTV.Tests
{
    public class ProtoWireTests
    {
        [Fact]
        public void FieldsRoundTrip()
        {
            // The tag 0x08 is field 1 shifted left three bits with wire type 0; 300 splits into
            // the 7-bit groups 0x2C, sent as 0xAC with the continuation bit set, and 0x02.
            Assert.Equal(new byte[] { 0x08, 0xAC, 0x02 }, ProtoWire.EncodeVarintField(1, 300));
            // The null part adds no bytes, so exactly three fields decode, and a null bytes value
            // is encoded as an empty field.
            byte[] message = ProtoWire.ConcatBytes(ProtoWire.EncodeVarintField(1, ulong.MaxValue), null,
                ProtoWire.EncodeStringField(2, "hé"), ProtoWire.EncodeBytesField(3, null));

            var fields = ProtoWire.DecodeFields(message);

            Assert.Equal(3, fields.Count);
            Assert.Equal(ulong.MaxValue, fields[0].VarintValue);
            Assert.Equal("hé", Encoding.UTF8.GetString(ProtoWire.FindField(message, 2).BytesValue));
            Assert.Empty(fields[2].BytesValue);
            // FindField returns null for a field number that is not in the message.
            Assert.Null(ProtoWire.FindField(message, 4));
            // Reading back a prefixed message from a stream yields the original bytes unchanged.
            Assert.Equal(message, ProtoWire.ReadLengthPrefixedBytes(new MemoryStream(ProtoWire.PrefixWithLength(message))));
        }

        [Theory]
        [InlineData("0001", typeof(InvalidDataException))]                     // field number 0
        [InlineData("120501", typeof(InvalidDataException))]                   // length past the buffer
        [InlineData("0880", typeof(EndOfStreamException))]                     // truncated varint
        [InlineData("08FFFFFFFFFFFFFFFFFFFF01", typeof(InvalidDataException))] // varint of 11 bytes
        [InlineData("0B", typeof(InvalidDataException))]                       // wire type 3
        [InlineData("0D0102", typeof(EndOfStreamException))]                   // short fixed32
        public void MalformedInputIsRejected(string hex, Type expected)
        {
            Assert.Throws(expected, () => ProtoWire.DecodeFields(Convert.FromHexString(hex)));
        }

        [Fact]
        public void OversizedTopLevelLengthIsRejected()
        {
            // A body of 262145 bytes, one more than 262144, must be refused when its prefix is
            // read.
            byte[] prefix = ProtoWire.PrefixWithLength(new byte[262145]);
            Assert.Throws<InvalidDataException>(() => ProtoWire.ReadLengthPrefixedBytes(new MemoryStream(prefix)));
        }
    }
}
