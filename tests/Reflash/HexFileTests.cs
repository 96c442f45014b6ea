/*
 * Checks that HexFile loads Intel Hex into a memory page added beforehand and saves it as
 * S-records that read back the same. It also covers skipping a blank line, rejecting a line
 * without the record colon, and a failing binary save into a folder that does not exist. Each test
 * writes its files in a fresh temporary directory.
 */
using DealerDiagnosticSystem;
using Xunit;

namespace Tests.Reflash
{
    public class HexFileTests
    {
        [Fact]
        public void IntelHexIsReadIntoItsPageAndSavedAsSRecordsThatReadBack()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string intel = Path.Combine(dir, "image.hex");
            File.WriteAllLines(intel, new[]
            {
                ":020000040001F9",          // upper address 0x0001
                ":0400100001020304E2",      // 01 02 03 04 at 0x10010
                ":00000001FF",
            });
            var image = new HexFile();
            // A 0x20-byte page at 0x10000 filled with FF; its bytes that no record covers are
            // expected to stay FF.
            image.AddPage(new MemoryPage(0x10000, 0x20, 0xFF));

            image.LoadFile(intel);

            byte[] expected = Enumerable.Repeat((byte)0xFF, 0x20).ToArray();
            // The data record's address 0x10010 minus the page start 0x10000 puts the four bytes
            // at offset 0x10.
            new byte[] { 1, 2, 3, 4 }.CopyTo(expected, 0x10);
            Assert.Equal(expected, image.Pages[0].Data);

            string srec = Path.Combine(dir, "image.s28");
            image.Save(srec, 4, 0x10);
            // Read with no page added first, the S-record file yields a single page that starts at
            // the original address.
            var back = new HexFile(srec);

            Assert.Equal(0x10000u, Assert.Single(back.Pages).StartAddress);
            Assert.Equal(expected, back.Pages[0].Data);
        }

        [Fact]
        public void ABlankLineInIntelHexIsSkipped()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "blank.hex");
            File.WriteAllLines(file, new[] { ":0400100001020304E2", "", ":00000001FF" });
            var image = new HexFile();
            image.AddPage(new MemoryPage(0, 0x20, 0xFF));

            image.LoadFile(file);

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.Pages[0].Data.Skip(0x10).Take(4).ToArray());
        }

        [Fact]
        public void ALineThatIsNoIntelRecordIsRejected()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bad.hex");
            // The second line lacks the leading colon of an Intel Hex record.
            File.WriteAllLines(file, new[] { ":0400100001020304E2", "0400200005060708C2" });
            var image = new HexFile();
            image.AddPage(new MemoryPage(0, 0x40, 0xFF));

            var e = Assert.Throws<Exception>(() => image.LoadFile(file));
            Assert.Contains("Not a valid Intel Hex record line", e.Message);
        }

        [Fact]
        public void SavingABinaryToAFolderThatIsNotThereFails()
        {
            string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "missing", "image.bin");
            var image = new HexFile();
            image.AddPage(new MemoryPage(0, 0x10, 0xFF));

            var e = Assert.Throws<Exception>(() => image.SaveBin(file));
            Assert.StartsWith("File write failed", e.Message);
            // A failed write leaves no file behind.
            Assert.False(File.Exists(file));
        }
    }
}
