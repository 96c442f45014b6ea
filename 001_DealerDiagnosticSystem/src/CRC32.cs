namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Running CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320). The register starts at
    /// 0xFFFFFFFF and is returned without the final complement: callers XOR with 0xFFFFFFFF.
    /// </summary>
    public class CRC32
    {
        private static readonly uint[] Table = CRC32IEEE.Table;

        public uint CRCValue { get; private set; }

        public CRC32()
        {
            Initialize();
        }

        public void Initialize()
        {
            CRCValue = 0xFFFFFFFF;
        }

        public uint AddCRC(byte[] data)
        {
            return AddCRC(data, 0, data.Length);
        }

        public uint AddCRC(byte[] data, int offset, int count)
        {
            uint crc = CRCValue;
            for (int i = offset; i < offset + count; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            CRCValue = crc;
            return crc;
        }
    }

    /// <summary>
    /// CRC-32 (IEEE 802.3) that continues from a previous result, zlib style: GetCRC(0, ...)
    /// gives the standard CRC of the bytes data[start..end] (end inclusive).
    /// </summary>
    public static class CRC32IEEE
    {
        internal static readonly uint[] Table = MakeTable();

        private static uint[] MakeTable()
        {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                    c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
                table[n] = c;
            }
            return table;
        }

        public static uint GetCRC(uint crc, int start, int end, byte[] data)
        {
            crc ^= 0xFFFFFFFF;
            for (int i = start; i <= end; i++)
                crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }

    /// <summary>
    /// CRC-16/CCITT (polynomial 0x1021, most significant bit first, no final XOR) continued from
    /// the given checksum.
    /// </summary>
    public class Crc16
    {
        public ushort ComputeChecksum(byte[] data, ushort checksum, int offset, int count)
        {
            ushort crc = checksum;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int k = 0; k < 8; k++)
                    crc = ((crc & 0x8000) != 0) ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }
    }

    /// <summary>
    /// Address width for HexFile.Save: the number of address bytes per S-record (S3 for 32 bits).
    /// </summary>
    public static class DataWidth
    {
        public const byte Width32 = 4;
    }

    /// <summary>
    /// Data bytes per S-record line for HexFile.Save (Length20 is 20, as the other Save callers pass).
    /// </summary>
    public static class RecordLength
    {
        public const byte Length20 = 20;
    }
}
