/*
 * Checks that IntelHexLine.ParseFromString splits a well-formed data record into its fields and
 * returns false for lines that are empty, lack the colon or stop short.
 */
using Xunit;

namespace EVRAFEN.Tests
{
    public class IntelHexLineTests
    {
        [Fact]
        public void ParseFromString_ReadsADataLineAndRejectsOthers()
        {
            IntelHexLine line = new IntelHexLine();

            // Byte count 04, address 01F0, type 00, data DEADBE11, checksum B1: the other bytes
            // sum to 0x34F, and 0x100 - 0x4F = 0xB1.
            Assert.True(line.ParseFromString(":0401F000DEADBE11B1"));
            Assert.Equal(4, line.byteCount);
            Assert.Equal(0x01F0, line.address);
            Assert.Equal(0x00, line.recordType);
            Assert.Equal(new byte[] { 0xDE, 0xAD, 0xBE, 0x11 }, line.data);
            Assert.Equal(0xB1, line.checkSum);

            Assert.False(line.ParseFromString(""));
            Assert.False(line.ParseFromString("0401F000DEADBE11B1"));
            Assert.False(line.ParseFromString(":0401F000DEAD"));
            Assert.False(line.ParseFromString(":04"));
        }
    }
}
