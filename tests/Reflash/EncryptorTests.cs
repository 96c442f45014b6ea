/*
 * Round-trips a short Intel Hex text through Encryptor with AES, a 256-bit key, a password and a
 * fixed eight-byte salt. It then checks that the same settings with a different password fail with
 * the message "Decryption Failed".
 */
using System.Text;
using DealerDiagnosticSystem;
using Xunit;

namespace Tests.Reflash
{
    public class EncryptorTests
    {
        private static readonly byte[] Salt = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        [Fact]
        public void DataComesBackWithTheSamePasswordAndNotWithAnother()
        {
            byte[] clear = Encoding.ASCII.GetBytes(":0400100001020304E2\r\n:00000001FF\r\n");
            var encrypted = new MemoryStream();
            using (var enc = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "test password", Salt))
                enc.Encrypt(clear, encrypted);
            byte[] cipher = encrypted.ToArray();
            // The leading bytes of the output must differ from the clear text, so the data was not
            // written through unchanged.
            Assert.NotEqual(clear, cipher.Take(clear.Length));

            using (var dec = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "test password", Salt))
                Assert.Equal(clear, dec.Decrypt(new MemoryStream(cipher)));

            // A wrong password surfaces as a plain Exception with that exact message;
            // Assert.Throws matches the exact type, not a subclass.
            using (var other = new Encryptor(Encryptor.Algorithm.AES, Encryptor.KeySizes.Bits256, "another password", Salt))
                Assert.Equal("Decryption Failed", Assert.Throws<Exception>(() => other.Decrypt(new MemoryStream(cipher))).Message);
        }
    }
}
