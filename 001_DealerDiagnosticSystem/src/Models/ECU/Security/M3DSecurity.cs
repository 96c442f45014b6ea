using SecurityKeys;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Synerject M3D engine controller (ISO 15765), and through
    /// M3CSecurity and FentanexM3DSecurity to the Synerject M3C and Fentanex M3D ones, which use
    /// the same exchange and levels. The key function is the supplier's and is not in the tree:
    /// SeedKey (stubs/SecurityKeys) stands in for it, so a real unit refuses the key. develMode
    /// would pick the development keys of that function.
    /// </summary>
    public class M3DSecurity : SecurityAccessBase
    {
        /// <summary>
        /// Each level is the sub-function that requests its seed.
        /// </summary>
        public enum SecurityAccessLevel
        {
            Invalid = -1,
            SecurityAccessNone = 0,
            None = 0,
            Customer1 = 0x01,
            Customer2 = 0x03,
            Customer3 = 0x05
        }

        public M3DSecurity(IECU ecu, bool develMode)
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
