/*
 * Checks Convertor's byte and address conversions. Multi-byte values are read and written low byte
 * first at any offset. An IPv4 address maps to a uint whose lowest byte holds the first octet, and
 * text or an address that is not IPv4 gives 0.
 */
using System;
using System.Net;
using SecureResources;
using Xunit;

namespace ZennoRix.Tools.Tests {
    public class ConvertorTests {
        [Fact]
        public void BytesAreLittleEndianAndWritersRoundTripThroughReaders() {
            // Low byte first: 78 56 34 12 reads as 0x12345678, and the pair 56 34 at offset 1
            // reads as 0x3456.
            byte[] bytes = { 0x78, 0x56, 0x34, 0x12 };
            Assert.Equal(0x12345678u, Convertor.ToUInt32(bytes, 0));
            Assert.Equal((ushort)0x3456, Convertor.ToUInt16(bytes, 1));

            byte[] buffer = new byte[6];
            Convertor.UInt32ToArray(0xDEADBEEF, buffer, 2);
            Assert.Equal(0xDEADBEEF, Convertor.ToUInt32(buffer, 2));
            // -2 is written as its two's-complement bits, so casting the uint read back gives -2
            // again.
            Convertor.Int32ToArray(-2, buffer, 0);
            Assert.Equal(-2, (int)Convertor.ToUInt32(buffer, 0));
            Convertor.UInt16ToArray(0xBEEF, buffer, 4);
            Assert.Equal((ushort)0xBEEF, Convertor.ToUInt16(buffer, 4));
            // The float's bit pattern is stored, so rebuilding a float from those four bytes gives
            // 1.5.
            Convertor.FloatToArray(1.5f, buffer, 1);
            Assert.Equal(1.5f, BitConverter.ToSingle(BitConverter.GetBytes(Convertor.ToUInt32(buffer, 1)), 0));

            // Offset 1 needs bytes 1 to 4, which is one past the end of the four-byte array.
            Assert.Throws<IndexOutOfRangeException>(() => Convertor.ToUInt32(bytes, 1));
        }

        [Fact]
        public void IpAddressesConvertLowByteFirst() {
            // Octets 127, 0, 0, 1 are stored low byte first, giving 0x0100007F.
            Assert.Equal(0x0100007Fu, Convertor.StringToUIntIp("127.0.0.1"));
            Assert.Equal(0u, Convertor.StringToUIntIp("127.0.0.x"));
            Assert.Equal(0x0100007Fu, Convertor.IPAddressToUIntIp(IPAddress.Loopback));
            Assert.Equal(0u, Convertor.IPAddressToUIntIp(IPAddress.IPv6Loopback));

            string separator = (string)ResourceVault.LoadEmbeddedString(106);
            // The expected text is joined with the separator held as resource 106, not with a
            // literal.
            Assert.Equal(string.Join(separator, "127", "0", "0", "1"), Convertor.UIntIPToString(0x0100007F));

            // The stand-in's format strings hold no placeholders, so the text does not parse.
            Assert.Equal(new IPAddress(0), Convertor.LongToIPAddr(0x7F000001, true));
        }
    }
}
