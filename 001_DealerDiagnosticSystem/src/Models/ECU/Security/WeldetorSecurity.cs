using SecurityKeys;

namespace DealerDiagnosticSystem.Models.ECU
{
    /// <summary>
    /// Security access to the Weldetor engine controller (ISO 14229, level 1: seed at 0x01, key at
    /// 0x02). The key function is the supplier's and is not in the tree: SeedKey
    /// (stubs/SecurityKeys) stands in for it, so a real unit refuses the key.
    /// </summary>
    public class WeldetorSecurity : SecurityAccessBase
    {
        public WeldetorSecurity(IECU ecu)
            : base(ecu, false)
        {
        }

        public void securityAccess()
        {
            Unlock(0x01);
        }

        protected override byte[] ComputeKey(byte level, byte[] seed)
        {
            return SeedKey.ComputeKey(seed);
        }
    }
}
