using System;

namespace DealerDiagnosticSystem.Models.Application
{
    /// <summary>
    /// One CAN frame read back from a device trip log: the log timestamp (ms), the CAN id, the
    /// frame byte (DLC in its low nibble) and the eight data bytes.
    /// </summary>
    public class CAN_DataFrame
    {
        public UInt32 Timestamp;
        public UInt32 ID;
        public Byte FM;
        public Byte[] CD;
    }
}
