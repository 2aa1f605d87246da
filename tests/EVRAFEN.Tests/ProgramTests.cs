using System.IO;
using Xunit;

namespace EVRAFEN.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Main_ProgramsAnIntelHexFileIntoTheDevice()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new string[]
            {
                ":020000040800F2",
                ":080000000010002001010008BE",
                ":0600080011010008ABCD60",
                "",
                ":0400000508000101ED",
                ":00000001FF"
            });
            DeviceLink link = new DeviceLink(true);
            using (link)
            {
                Assert.Equal(0, Program.Main(new string[] { link.Port, "115200", file }));
                File.WriteAllLines(file, new string[] { ":020000040800F2", ":080000000010002001010008BE", ":0600080011010008AB" });
                Assert.Equal(1, Program.Main(new string[] { link.Port, "115200", file }));
            }
            File.Delete(file);

            // Upper address 0x0800 gives 0x08000000. Bytes 00 10 00 20 pack lowest first into
            // 20001000, the short second record is filled up to FFFFCDAB, and the empty line is
            // skipped.
            Assert.Equal(new string[]
            {
                "GET_VERSION",
                "GET_PRODUCT_ID",
                "WRITE_FLASH_CODE 0x08000000: 20001000 08000101",
                "WRITE_FLASH_CODE 0x08000008: 08000111 FFFFCDAB",
                "SET_PROGRAM_START 0x08000101"
            }, link.Lines);
        }
    }
}
