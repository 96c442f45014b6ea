namespace DealerDiagnosticSystem.Models.Application
{
    /// <summary>
    /// One CAN frame record from the device's data log: time stamp (ms), CAN id, frame byte
    /// (DLC in the low nibble) and the eight data bytes.
    /// </summary>
    public class CAN_DataFrame
    {
        public uint Timestamp;
        public uint ID;
        public byte FM;
        public byte[] CD;
    }
}
