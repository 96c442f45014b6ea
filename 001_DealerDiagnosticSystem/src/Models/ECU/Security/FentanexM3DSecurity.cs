using SecurityKeys;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Fentanex M3D engine controller (ISO 15765). The key function is the
    /// supplier's and is not in the tree: SeedKey (stubs/SecurityKeys) stands in for it, so a real
    /// unit refuses the key. develMode would pick the development keys of that function.
    /// </summary>
    public class FentanexM3DSecurity : SecurityAccessBase
    {
        /// <summary>
        /// Each level is the sub-function that requests its seed.
        /// </summary>
        public enum SecurityAccessLevel
        {
            SecurityAccessNone = 0,
            None = 0,
            Customer1 = 0x01,
            Customer2 = 0x03,
            Customer3 = 0x05
        }

        public FentanexM3DSecurity(IECU ecu, bool develMode)
            : base(ecu, true)
        {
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
