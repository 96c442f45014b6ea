// Stand-in for BitLocker, the reader of the password and salt that the program hides inside its
// `img` resource. That key store is not part of this build (nothing here decodes it or holds a
// key in its place): Open always refuses, and the callers' own error paths take over.
using System;

namespace DealerDiagnosticSystem
{
    public sealed class BitLocker : IDisposable
    {
        public enum OpenOption
        {
            None
        }

        public enum Slot
        {
            EncryptionPassword,
            EncryptionSalt
        }

        private BitLocker()
        {
        }

        public static BitLocker Open(byte[] image, OpenOption option)
        {
            throw new NotSupportedException("The key store is not part of this build.");
        }

        public byte[] ReadValue(Slot slot)
        {
            throw new NotSupportedException("The key store is not part of this build.");
        }

        public void Dispose()
        {
        }
    }
}
