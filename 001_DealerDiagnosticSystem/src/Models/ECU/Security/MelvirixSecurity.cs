namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Melvirix engine controller (ISO 14229, seed at 0x01, key at 0x02). The key
    /// is the family's own key function, the one MelvirixReflash unlocks with (MitsuReflash.cs): a 4-byte
    /// seed, big-endian, through makeVal.
    /// </summary>
    public class MelvirixSecurity : SecurityAccessBase
    {
        public MelvirixSecurity(IECU ecu)
            : base(ecu, false)
        {
        }

        public void securityAccess()
        {
            Unlock(0x01);
        }

        protected override byte[] ComputeKey(byte level, byte[] seed)
        {
            int key = MelvirixReflash.makeVal((seed[0] << 24) | (seed[1] << 16) | (seed[2] << 8) | seed[3]);
            return new byte[] { (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key };
        }
    }
}
