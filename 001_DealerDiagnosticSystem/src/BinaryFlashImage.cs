/*
 * Reads and writes binary flash images: a five-byte magic whose last two bytes pick format 1A or
 * 2A, then a header carrying a calibration id, then memory pages of raw bytes. Write serialises
 * pages from a HexFile with the matching per-version writer. Read checks the magic and hands the
 * stream to a per-version reader, which fills DataOffset, CRC, CalID and the page list. ToHexFile
 * then copies that page list into a new HexFile. GetLargestAddressFromMOT works on its own,
 * scanning an S-record text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace DealerDiagnosticSystem
{
    public class BinaryFlashImage
    {
        private static readonly byte[] MAGIC = { (byte)'W', (byte)'E', (byte)'B', (byte)'1', (byte)'A' };
        public enum FileVersion
        {
            A1 = 0,
            A2 = 1
        }

        /// <summary>
        /// The readers assign DataOffset, CRC and CalID only after all pages parse, so a read that
        /// throws leaves them unchanged.
        /// </summary>
        public uint DataOffset;
        public uint CRC;
        public byte[] CalID;
        private byte[] Magic;

        /// <summary>
        /// Null until a reader creates it, so ToHexFile throws NullReferenceException if Read has
        /// not run.
        /// </summary>
        private List<MemoryPage> _pages;

        #region static methods
        /// <summary>
        /// An undefined value such as (FileVersion)5 throws NotSupportedException before any file
        /// is touched.
        /// </summary>
        public static void Write(FileVersion version, byte[] calId, HexFile heximage, string outFile)
        {
            switch (version)
            {
                case FileVersion.A1:
                    Write1A(calId, heximage, outFile);
                    break;
                case FileVersion.A2:
                    Write2A(calId, heximage, outFile);
                    break;
                default:
                    throw new NotSupportedException("File version " + version.ToString() + " is not supported");
            }

        }

        #endregion

        #region instance methods
        public void Read(BinaryReader reader)
        {
            byte[] magic = new byte[MAGIC.Length];
            reader.Read(magic, 0, magic.Length);

            // Only "WEB" is compared here; bytes 3 and 4 decide the format below, so e.g. "WEB3A"
            // passes this loop and throws there.
            for (int i = 0; i < 3; i++)
            {
                if (magic[i] != MAGIC[i])
                {
                    throw new Exception("Invalid file type. The file is not a proper binary image.");
                }
            }

            Magic = magic;

            if (magic[3] == (byte)'1' && magic[4] == (byte)'A')
            {
                Read1A(reader);
            }
            else if (magic[3] == (byte)'2' && magic[4] == (byte)'A')
            {
                Read2A(reader);
            }
            else
            {
                throw new Exception("Invalid file type. The file is not a proper binary image.");
            }
        }

        public void Read(string file)
        {
            if (!File.Exists(file))
            {
               throw new FileNotFoundException();
            }

            using (BinaryReader reader = new BinaryReader(File.Open(file, FileMode.Open)))
            {
                Read(reader);
            }
        }

        public HexFile ToHexFile()
        {
            HexFile image = new HexFile();

            foreach (MemoryPage page in _pages)
            {
                image.AddPage(page);
            }
            return image;
        }

        #endregion

        #region private methods
        private static void Write1A(byte[] calId, HexFile hexImage, string outFile)
        {
            uint local_DataOffset = 0;
            // The calId bytes plus four for the uint offset, e.g. 10 for a 6-byte calId.
            uint local_DataLength = (uint)(calId.Length * Marshal.SizeOf(calId.GetType().GetElementType())) +
                (uint)Marshal.SizeOf(local_DataOffset.GetType());

            // BinaryWriter writes integers little-endian and byte arrays with no length prefix, so
            // the reader must know the CalID size itself.
            BinaryWriter writer = new BinaryWriter(File.Open(outFile, FileMode.Create));
            writer.Write(MAGIC);
            writer.Write(local_DataLength);
            writer.Write(calId);
            writer.Write(local_DataOffset);
            // Only the first page is stored, without its start address or fill byte; Read1A
            // supplies fixed ones.
            writer.Write(hexImage.Pages[0].Data.Length);
            writer.Write(hexImage.Pages[0].Data);
            writer.Close();
        }

        private static void Write2A(byte[] calId, HexFile hexImage, string outFile)
        {
            byte[] local_magic = { (byte)'W', (byte)'E', (byte)'B', (byte)'2', (byte)'A' };
            UInt32 local_DataOffset = 0;
            UInt32 local_DataLength = (uint)(calId.Length * Marshal.SizeOf(calId.GetType().GetElementType())) +
                (uint)Marshal.SizeOf(local_DataOffset.GetType());

            BinaryWriter writer = new BinaryWriter(File.Open(outFile, FileMode.Create));
            writer.Write(local_magic);
            writer.Write(local_DataLength);
            writer.Write(calId);
            writer.Write(local_DataOffset);
            // Page count, then per page: length, start address, fill byte and data, the order
            // Read2A reads back.
            writer.Write(hexImage.Pages.Count);
            for (int i = 0; i < hexImage.Pages.Count; i++)
            {
                writer.Write(hexImage.Pages[i].Data.Length);
                writer.Write(hexImage.Pages[i].StartAddress);
                writer.Write(hexImage.Pages[i].FillByte);
                writer.Write(hexImage.Pages[i].Data);
            }
            writer.Close();
        }

        private void Read1A(BinaryReader reader)
        {
            uint local_DataOffset = 0;
            uint local_DataCRC = 0;
            uint local_DataLength = 0;
            byte[] local_CalID = new byte[6];

            local_DataOffset = reader.ReadUInt32();
            reader.Read(local_CalID, 0, local_CalID.Length);
            local_DataCRC = reader.ReadUInt32();
            local_DataLength = reader.ReadUInt32();
            // Checked before _pages is replaced, so a bad length keeps the previous pages.
            CheckDataLength(reader, local_DataLength);

            // The single page gets the fixed start address 131072 and fill byte 0xff.
            MemoryPage page = new MemoryPage(131072, local_DataLength, 0xff);
            page.Data = reader.ReadBytes((int)local_DataLength);
            _pages = new List<MemoryPage>();
            _pages.Add(page);

            DataOffset = local_DataOffset;
            CRC = local_DataCRC;
            CalID = local_CalID;

        }

        private void Read2A(BinaryReader reader)
        {
            uint local_DataOffset = 0;
            uint local_DataCRC = 0;
            uint local_DataSegments = 0;
            byte[] local_CalID = new byte[6];

            local_DataOffset = reader.ReadUInt32();
            reader.Read(local_CalID, 0, local_CalID.Length);
            local_DataCRC = reader.ReadUInt32();
            local_DataSegments = reader.ReadUInt32();
            // Unlike Read1A, the page list is replaced before any segment is checked, so a failure
            // mid-loop leaves just the segments read so far.
            _pages = new List<MemoryPage>();
            for (int i = 0; i < local_DataSegments; i++)
            {
                uint local_DataLength = reader.ReadUInt32();
                uint local_StartAddress = reader.ReadUInt32();
                byte local_FillByte = reader.ReadByte();
                CheckDataLength(reader, local_DataLength);
                MemoryPage page = new MemoryPage(local_StartAddress,local_DataLength,local_FillByte);
                page.Data = reader.ReadBytes((int)local_DataLength);
                _pages.Add(page);
            }

            DataOffset = local_DataOffset;
            CRC = local_DataCRC;
            CalID = local_CalID;
        }

        private static void CheckDataLength(BinaryReader reader, uint length)
        {
            Stream stream = reader.BaseStream;
            // The int.MaxValue bound keeps the (int) cast before ReadBytes from going negative;
            // the remaining-bytes test runs only on seekable streams. Example: length 80 with
            // Length 100 and Position 30 leaves 70 bytes, so it throws.
            if (length > int.MaxValue || (stream.CanSeek && length > stream.Length - stream.Position))
            {
                throw new Exception("Invalid file type. The file is not a proper binary image.");
            }
        }

        /// <summary>
        /// Scans the file backwards one character at a time, reading each character pair, until it
        /// reaches the last S3 record; a
        /// file with no S3 record runs off the start and throws.
        /// </summary>
        public static UInt32 GetLargestAddressFromMOT(string filename)
        {
            List<string> inputLines = new List<string>();
            StringBuilder data = new StringBuilder();

            StreamReader reader = new StreamReader(File.Open(filename, FileMode.Open));
            string line = reader.ReadToEnd();
            reader.Close();
            // Each pass steps back one character and keeps the second character of the pair, so
            // when "S3" matches, data holds everything after it to the end of the file, trailing
            // line break included.
            int totalCount = line.Length - 2;
            string instr;
            while (true)
            {
                instr = line[totalCount].ToString() + line[totalCount + 1].ToString();
                totalCount -= 1;
                if (instr == "S3")
                {
                    break;
                }
                data.Insert(0, line[totalCount + 2]);
            }
            string hexdata = data.ToString();
            // After "S3" come two hex digits of byte count and eight of address.
            uint datalen = UInt32.Parse(hexdata.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
            // The count covers four address bytes, the data and one checksum byte, so the last
            // data byte is at address + count - 6; a count below 6 wraps in unchecked uint
            // arithmetic.
            uint address = UInt32.Parse(hexdata.Substring(2, 8), System.Globalization.NumberStyles.HexNumber);

            // Example: count 0x15 at address 0x1000 gives 0x1000 + 15 = 0x100F.
            return (datalen - 6) + address;
        }

        #endregion
    }
}
