/*
 * Loads Motorola S-record or Intel HEX text into a list of MemoryPage buffers, and writes pages
 * back out as S-records or raw binary. Loading only fills pages that already exist. Callers add
 * pages with AddPage, or the constructors make one page at address 0 or derive pages from the
 * file's contiguous S-record runs. Data outside every page is reported to the console and skipped.
 * The first character of the input picks the parser, and sRecLine or intelLine decodes each line
 * before its hex byte pairs are copied into the page holding the line's start address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace DealerDiagnosticSystem
{
    public class HexFile
    {
        public enum FileType
        {
            Motorola = 0,
            Intel,
        }

        /// <summary>
        /// Splits one S-record line into type, address and data text. The digit after 'S' sets the
        /// address width: S0, S1, S5 and S9 use four hex digits, S2 and S8 six, S3 and S7 eight.
        /// </summary>
        private class sRecLine
        {
            public enum RecType : byte
            {
                Header = 0,     // S0
                Data2,          // S1
                Data3,          // S2
                Data4,          // S3
                RecCount,       // S5
                EOF,            // S7, S8, S9
                Other = 0xFF,   // other (should not happen).
            }

            private RecType type;
            private uint addr;
            private string lineData;

            public sRecLine(string ln)
            {
                if (ln.Substring(0, 1) != "S")
                    throw new Exception("Not a valid S-Record line.");

                string b = ln.Substring(2, 2);
                // length not used.
                uint.Parse(b, System.Globalization.NumberStyles.HexNumber);

                b = ln.Substring(1, 1);
                // Convert.ToByte reads the character as a decimal number, so a non-digit throws
                // FormatException, and digits such as 4 or 6 become Other.
                switch (Convert.ToByte(b))
                {
                    case 0:
                        this.type = RecType.Header;
                        b = ln.Substring(4, 4);
                        break;
                    case 1:
                        this.type = RecType.Data2;
                        b = ln.Substring(4, 4);
                        break;
                    case 2:
                        this.type = RecType.Data3;
                        b = ln.Substring(4, 6);
                        break;
                    case 3:
                        this.type = RecType.Data4;
                        b = ln.Substring(4, 8);
                        break;
                    case 5:
                        this.type = RecType.RecCount;
                        b = ln.Substring(4, 4);
                        break;
                    case 7:
                        this.type = RecType.EOF;
                        b = ln.Substring(4, 8);
                        break;
                    case 8:
                        this.type = RecType.EOF;
                        b = ln.Substring(4, 6);
                        break;
                    case 9:
                        this.type = RecType.EOF;
                        b = ln.Substring(4, 4);
                        break;
                    default:
                        // Returns before Address and Data are set, leaving Data null.
                        // mot_process_line and createMemoryMap check RecordType before reading
                        // Data.
                        this.type = RecType.Other;
                        return;
                }

                Address = uint.Parse(b, System.Globalization.NumberStyles.HexNumber);
                // Skips the 'S', the type digit, the two count characters and the address, and
                // drops the last two characters. For "S1071000AABBCCDD" plus two checksum
                // characters (18 in all), Address is 0x1000 and Data is "AABBCCDD".
                Data = ln.Substring(4 + b.Length, ln.Length - (6 + b.Length));
            }

            public RecType RecordType
            { get { return this.type; } set { this.type = value; } }

            public uint Address
            { get { return this.addr; } set { this.addr = value; } }

            public string Data
            { get { return this.lineData; } set { this.lineData = value; } }
        }

        /// <summary>
        /// Splits one Intel line: ':' then a two-digit byte count, a four-digit address, a
        /// two-digit record type and count*2 data characters. Anything after that is not read.
        /// </summary>
        private class intelLine
        {
            public enum RecType : byte
            {
                Data = 0,
                EOF,
                ExtSeg,
                StartSeg,
                ExtLinear,
                StartLinear,
            }


            private RecType type;
            private uint addr;
            private string lineData;

            public intelLine(string ln)
            {
                if (ln.Substring(0, 1) != ":")
                    throw new Exception("Not a valid Intel Hex record line.");

                string b = ln.Substring(1, 2);
                byte len = (byte)uint.Parse(b, System.Globalization.NumberStyles.HexNumber);

                b = ln.Substring(3, 4);
                Address = uint.Parse(b, System.Globalization.NumberStyles.HexNumber);

                b = ln.Substring(7, 2);
                // Convert.ToByte reads the type as decimal, which matches hex for 00 to 05. Other
                // values are still cast and fall through intel_process_line's switch.
                this.type = (RecType)Convert.ToByte(b);

                // A byte count of 0x10 takes 32 data characters.
                Data = ln.Substring(9, 2 * len);
            }

            public RecType RecordType
            { get { return this.type; } set { this.type = value; } }

            public uint Address
            { get { return this.addr; } set { this.addr = value; } }

            public string Data
            { get { return this.lineData; } set { this.lineData = value; } }
        }

        private delegate void lineDel(string ln);

        private List<MemoryPage> pages;
        /// <summary>
        /// Base added to Intel data addresses. Type 02 and 04 records set it, and LoadFile does not
        /// reset it, so it carries over between loads on one instance.
        /// </summary>
        private uint iBaseAddress;

        /// <summary>
        /// Creates one page from address 0 of BinaryLen bytes with the given fill, so only data
        /// below BinaryLen is kept.
        /// </summary>
        public HexFile(string FileName, uint BinaryLen, byte fill)
            : this()
        {
            pages.Add(new MemoryPage(0, BinaryLen, fill));
            LoadFile(FileName);
        }

        /// <summary>
        /// Reads the file twice: first to derive pages, then to load them. createMemoryMap parses
        /// only S-records, so an Intel file throws here.
        /// </summary>
        public HexFile(string FileName)
            : this()
        {
            createMemoryMap(FileName);
            LoadFile(FileName);
        }

        public HexFile()
        {
            pages = new List<MemoryPage>();
        }

        /// <summary>
        /// Merges the two page lists by StartAddress, taking h2's page on ties. The result is
        /// ordered when each operand already is. Pages are added by reference, so the sum shares
        /// MemoryPage objects with both operands.
        /// </summary>
        public static HexFile operator +(HexFile h1, HexFile h2)
        {
            if (h1 == null || h2 == null)
                throw new Exception("Operand cannot be null.");

            int p1 = 0;
            int p2 = 0;
            int cnt = h1.Pages.Count + h2.Pages.Count;
            HexFile hx = new HexFile();
            MemoryPage temp;

            while (cnt-- > 0)
            {
                // Once one list is used up, the rest of the other list is taken in turn.
                if (p1 >= h1.Pages.Count && p2 < h2.Pages.Count)
                {
                    temp = h2.Pages[p2++];
                }
                else if (p1 < h1.Pages.Count && p2 >= h2.Pages.Count)
                {
                    temp = h1.Pages[p1++];
                }
                else if (h1.Pages[p1].StartAddress < h2.Pages[p2].StartAddress)
                {
                    temp = h1.Pages[p1++];
                }
                else
                {
                    temp = h2.Pages[p2++];
                }
                hx.AddPage(temp);
            }

            return hx;
        }

        /// <summary>
        /// Any failure, including an unsupported type, is rethrown with "Could not parse file:" in
        /// front, and the reader is closed in finally.
        /// </summary>
        public void LoadFile(string FileName)
        {
            StreamReader sr = null;
            FileType type;
            string ln;

            try
            {
                sr = new StreamReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read));

                // Peek does not consume the character, so the first line is still parsed.
                type = detectFileType(sr);

                lineDel processLine;
                switch (type)
                {
                    case FileType.Motorola:
                        processLine = mot_process_line;
                        break;
                    case FileType.Intel:
                        processLine = intel_process_line;
                        break;
                    default:
                        throw new Exception("File type not supported.");
                }

                while (!sr.EndOfStream)
                {
                    ln = sr.ReadLine();
                    processLine(ln);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not parse file: " + ex.Message, ex);
            }
            finally
            {
                if (sr != null)
                    sr.Close();
            }
        }

        /// <summary>
        /// Works like the file overload but never closes the reader, so the stream stays with the
        /// caller.
        /// </summary>
        public void LoadFile(Stream stream)
        {
            StreamReader sr;
            FileType type;
            string ln;

            try
            {
                sr = new StreamReader(stream);

                type = detectFileType(sr);

                lineDel processLine;
                switch (type)
                {
                    case FileType.Motorola:
                        processLine = mot_process_line;
                        break;
                    case FileType.Intel:
                        processLine = intel_process_line;
                        break;
                    default:
                        throw new Exception("File type not supported.");
                }

                while (!sr.EndOfStream)
                {
                    ln = sr.ReadLine();
                    processLine(ln);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Could not parse file: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Pages keep insertion order, which GetPage and both save methods follow.
        /// </summary>
        public void AddPage(MemoryPage page)
        {
            pages.Add(page);
        }

        /// <summary>
        /// Returns the first page whose half-open range [StartAddress, StartAddress + Length)
        /// contains addr, so among overlapping pages the earlier-added one wins. Returns null when
        /// no page matches.
        /// </summary>
        public MemoryPage GetPage(uint addr)
        {
            foreach (MemoryPage p in pages)
            {
                if (addr >= p.StartAddress && addr < p.StartAddress + p.Length)
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Writes pages back to back, so address gaps between pages vanish. A failed write throws.
        /// </summary>
        public void SaveBin(string filename)
        {
            try
            {
                StreamWriter sw = new StreamWriter(filename, false);

                foreach (MemoryPage p in Pages)
                    sw.BaseStream.Write(p.Data, 0, (int)p.Length);

                sw.Close();
            }
            catch (Exception ex)
            { throw new Exception("File write failed: " + ex.Message, ex); }
        }

        /// <summary>
        /// Writes each page as consecutive S-records of lineDataLength bytes, with a shorter last
        /// record; a 0x405-byte page with 16-byte lines ends with a 5-byte record. addressLength 2,
        /// 3 or 4 gives S1, S2 or S3. No header or termination records are written.
        /// </summary>
        public void Save(string filename, byte addressLength, byte lineDataLength)
        {
            try
            {
                StreamWriter sw = new StreamWriter(filename, false);
                string line;
                uint i;
                uint endDataAddr;

                foreach (MemoryPage p in Pages)
                {
                    for (i = 0; i < p.Data.Length; i += lineDataLength)
                    {
                        if (i + lineDataLength >= p.Data.Length)
                            endDataAddr = (uint)p.Data.Length - i;
                        else
                            endDataAddr = lineDataLength;

                        line = create_srec(p, addressLength, i, endDataAddr);
                        sw.WriteLine(line);
                    }
                }

                sw.Close();
            }
            catch (Exception ex)
            { throw new Exception("File write failed: " + ex.Message, ex); }
        }

        public List<MemoryPage> Pages
        { get { return pages; } }

        /// <summary>
        /// ':' means Intel and 'S' means Motorola. Anything else, including empty input where Peek
        /// returns -1, yields an undefined value that LoadFile rejects.
        /// </summary>
        private FileType detectFileType(StreamReader sr)
        {
            char c = (char)sr.Peek();

            if (c == ':')
                return FileType.Intel;
            else if (c == 'S')
                return FileType.Motorola;
            return (FileType)(-1);
        }

        /// <summary>
        /// Builds pages from contiguous runs of S1/S2/S3 data, with maxAddr at uint.MaxValue
        /// meaning no run is open. Any other record type closes the open run as a page. A forward
        /// gap closes the run and starts a new one, and a line starting below the run's end throws.
        /// For example, 16-byte lines at 0x1000 and 0x1010 followed by one at 0x2000 give a
        /// 0x20-byte page at 0x1000 and a new run from 0x2000.
        /// </summary>
        private void createMemoryMap(string FileName)
        {
            // Earlier pages are discarded, so the map reflects only this file.
            if (pages != null)
                pages.Clear();

            StreamReader sr;
            try { sr = new StreamReader(new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read)); }
            catch (Exception ex) { throw new Exception("Could not open file: " + ex.Message, ex); }

            uint maxAddr = uint.MaxValue;
            uint minAddr = 0;

            try
            {
                while (!sr.EndOfStream)
                {
                    string ln = sr.ReadLine();
                    if (ln == "")
                        continue;

                    sRecLine line = new sRecLine(ln);
                    if (line.RecordType != sRecLine.RecType.Data2 && line.RecordType != sRecLine.RecType.Data3 && line.RecordType != sRecLine.RecType.Data4)
                    {
                        if (maxAddr != uint.MaxValue)
                        {
                            AddPage(new MemoryPage(minAddr, maxAddr - minAddr, 0xFF));
                            minAddr = 0;
                            maxAddr = uint.MaxValue;
                        }
                        continue;
                    }

                    if (maxAddr == uint.MaxValue)
                        minAddr = line.Address;
                    else
                    {
                        // make sure the memory pages are sequential.
                        if (maxAddr != line.Address)
                        {
                            if (line.Address > maxAddr)
                            {
                                AddPage(new MemoryPage(minAddr, maxAddr - minAddr, 0xFF));
                                minAddr = line.Address;
                            }
                            else
                                throw new Exception("Non-sequential data is unsupported.");
                        }
                    }

                    // Data holds two hex characters per byte, so the run ends at the address plus
                    // half the text length.
                    maxAddr = line.Address + (uint)line.Data.Length / 2;
                }

                // add any remaining data that has been gathered.
                if (maxAddr != uint.MaxValue)
                    AddPage(new MemoryPage(minAddr, maxAddr - minAddr, 0xFF));
            }
            finally
            {
                sr.Close();
            }
        }

        /// <summary>
        /// Skips blank lines and non-data records, then copies byte pairs into the page holding the
        /// line's start address. A line whose start lies in no page is reported and dropped.
        /// </summary>
        private void mot_process_line(string ln)
        {
            if (ln == "")
                return;
            
            sRecLine line = new sRecLine(ln);
            if (line.RecordType != sRecLine.RecType.Data2 && line.RecordType != sRecLine.RecType.Data3 && line.RecordType != sRecLine.RecType.Data4)
                return;

            MemoryPage pg = GetPage(line.Address);

            if (pg == null)
            {
                Console.WriteLine("Cannot find page for address " + line.Address.ToString("X"));
                return;
            }

            uint n = line.Address;

            for (int i = 0; i <= line.Data.Length - 2; i += 2)
            {
                byte b = byte.Parse(line.Data.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);

                // The first byte past the page end stops the line after a console message; the
                // bytes before it are already written.
                if (n >= pg.StartAddress + pg.Length)
                { Console.WriteLine("Data in Line exceeds page boundary - Address: " + n.ToString()); return; }
                else
                    pg.Data[n++ - pg.StartAddress] = b;
            }
        }

        private void intel_process_line(string ln)
        {
            if (ln == "")
                return;

            intelLine line = new intelLine(ln);

            switch (line.RecordType)
            {
                case intelLine.RecType.Data:
                    // The base is added before the page lookup, so data at 0x0010 after an
                    // extended linear record "0800" goes to 0x08000010.
                    line.Address += iBaseAddress;

                    MemoryPage pg = GetPage(line.Address);

                    if (pg == null)
                    {
                        Console.WriteLine("Cannot find page for address " + line.Address.ToString("X"));
                        return;
                    }

                    uint n = line.Address;

                    for (int i = 0; i <= line.Data.Length - 2; i += 2)
                    {
                        byte b = byte.Parse(line.Data.Substring(i, 2), System.Globalization.NumberStyles.HexNumber);

                        if (n >= pg.StartAddress + pg.Length)
                        { Console.WriteLine("Data in Line exceeds page boundary - Address: " + n.ToString()); return; }
                        else
                            pg.Data[n++ - pg.StartAddress] = b;
                    }

                    break;
                case intelLine.RecType.EOF:
                case intelLine.RecType.StartLinear:
                case intelLine.RecType.StartSeg:
                    break;
                case intelLine.RecType.ExtSeg:      // even though the IBA is specified in the low 
                    iBaseAddress = uint.Parse(line.Data, System.Globalization.NumberStyles.HexNumber); // 4 bits, they are transmitted in the high 4 bits
                    // Multiplying by 0x10 turns the segment value into a byte address; data "1000"
                    // gives base 0x10000.
                    iBaseAddress *= 0x10;
                    break;
                case intelLine.RecType.ExtLinear:
                    iBaseAddress = uint.Parse(line.Data, System.Globalization.NumberStyles.HexNumber);
                    // The 16-bit value becomes the upper half of the address.
                    iBaseAddress <<= 0x10;
                    break;
            }
        }

        /// <summary>
        /// Builds one S-record: 'S', type digit addressLength - 1, a two-digit count of address,
        /// data and checksum bytes, the address padded to addressLength*2 hex digits, the data and
        /// the checksum. A 2-byte address with 4 data bytes gives "S1" and count 07.
        /// </summary>
        private string create_srec(MemoryPage page, byte addressLength, uint start, uint length)
        {
            string line = "S";
            string addr;
            uint checksum = 0;
            uint size;

            line += ((byte)(addressLength - 1)).ToString("X");

            addr = (page.StartAddress + start).ToString("X" + (addressLength * 2).ToString());

            size = (uint)(addressLength + length + 1);
            line += size.ToString("X2");
            line += addr;

            for (uint d = start; d < start + length; d++)
                line += page.Data[d].ToString("X2");

            // Starting at index 2 skips 'S' and the type digit, so the count, address and data
            // bytes are summed in pairs.
            for (int c = 2; c < line.Length; c += 2)
                checksum += uint.Parse(line.Substring(c, 2), System.Globalization.NumberStyles.HexNumber);

            // The checksum is the ones' complement of the low byte of that sum.
            line += (0xFF - (checksum & 0xFF)).ToString("X2");

            return line;
        }
    }
}
