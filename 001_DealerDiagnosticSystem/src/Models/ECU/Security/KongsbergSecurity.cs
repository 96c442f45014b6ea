namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Kongsberg EPS (ISO 14229). The key is the family's own key function,
    /// the one EPSKongsbergReflash unlocks with: a 4-byte seed, big-endian, through makeVal at the
    /// seed's sub-function.
    /// </summary>
    public class KongsbergSecurity : SecurityAccessBase
    {
        /// <summary>
        /// Each level is the sub-function that requests its seed.
        /// </summary>
        public enum SecurityAccessLevel
        {
            Customer1 = 0x01
        }

        public KongsbergSecurity(IECU ecu, bool develMode)
            : base(ecu, false)
        {
        }

        public void securityAccess(SecurityAccessLevel level)
        {
            Unlock((byte)level);
        }

        protected override byte[] ComputeKey(byte level, byte[] seed)
        {
            uint key = EPSKongsbergReflash.makeVal((uint)((seed[0] << 24) | (seed[1] << 16) | (seed[2] << 8) | seed[3]), level);
            return new byte[] { (byte)(key >> 24), (byte)(key >> 16), (byte)(key >> 8), (byte)key };
        }
    }
}
