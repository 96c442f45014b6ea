using SecurityKeys;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Synerject M3C engine controller (ISO 15765). The key function is the
    /// supplier's and is not in the tree: SeedKey (stubs/SecurityKeys) stands in for it, so a real
    /// unit refuses the key. develMode would pick the development keys of that function.
    /// </summary>
    public class M3CSecurity : SecurityAccessBase
    {
        /// <summary>
        /// Each level is the sub-function that requests its seed.
        /// </summary>
        public enum SecurityAccessLevel
        {
            Invalid = -1,
            None = 0,
            Customer1 = 0x01,
            Customer2 = 0x03,
            Customer3 = 0x05
        }

        public M3CSecurity(IECU ecu, bool develMode)
            : base(ecu, true)
        {
        }

        /// <summary>
        /// Unlocks the highest level, as reprogramming needs.
        /// </summary>
        public void securityAccess()
        {
            securityAccess(SecurityAccessLevel.Customer3);
        }

        public void securityAccess(SecurityAccessLevel level)
        {
            Unlock((byte)level);
        }

        protected override byte[] ComputeKey(byte level, byte[] seed)
        {
            return SeedKey.ComputeKey(seed);
        }
    }
}
