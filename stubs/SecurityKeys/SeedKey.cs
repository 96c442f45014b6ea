// Stand-in for the seed/key functions of the Synerject M3C and M3D and the Fentanex M3D engine
// controllers. Those functions are the ECU suppliers' secrets and are not in the
// tree; this stand-in is not any of them. It answers a seed with its bitwise complement, so the
// security-access exchange can run against the device stand-in's simulated ECUs. A real ECU will
// refuse the key it gives.
namespace SecurityKeys
{
    public static class SeedKey
    {
        /// <summary>
        /// The key sent back for the seed an ECU gave.
        /// </summary>
        public static byte[] ComputeKey(byte[] seed)
        {
            byte[] key = new byte[seed.Length];
            for (int i = 0; i < seed.Length; i++)
                key[i] = (byte)~seed[i];
            return key;
        }
    }
}
