/*
 * Wraps one SymmetricAlgorithm, chosen among Rijndael (named AES), TripleDES and RC2, whose key
 * and IV are derived once from a password and salt with PasswordDeriveBytes over SHA1. Bytes,
 * strings and files are encrypted or decrypted through CryptoStream with PKCS7 padding. The string
 * methods come in two non-interchangeable pairs. Encrypt(string) and Decrypt(string) carry Base64
 * ciphertext. Encrypt(string, Stream) and DecryptToString Base64-encode the plaintext before
 * encrypting it. The algorithm name, key size, a password and the salt can be exported to an XML
 * EncryptorInfoBlock and imported again to rebuild an encryptor with the same key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// Simple symmetric cryptographic service.
    /// </summary>
    public class Encryptor : IDisposable
    {
        /// <summary>
        /// Supported algorithms
        /// </summary>
        public enum Algorithm
        {
            /// <summary>
            /// The XmlEnum names apply only where this enum itself is serialized. The
            /// EncryptorInfoBlock constructor matches the strings "AES", "RC2" and "TripleDES" that
            /// Create stores, not "3DES".
            /// </summary>
            [XmlEnum("3DES")]
            TripleDES,
            [XmlEnum("AES")]
            AES,
            [XmlEnum("RC2")]
            RC2
        }

        /// <summary>
        /// Nothing here checks that the size fits the algorithm. A size the algorithm rejects makes
        /// the KeySize setter in Create throw a CryptographicException, for example RC2 with
        /// Bits192.
        /// </summary>
        public enum KeySizes
        {
            Bits128 = 128, //For AES and RC2
            Bits192 = 192, //For AES and TripleDES, 
            Bits256 = 256 //For AES only
        }

        private bool disposed;
        /// <summary>
        /// Holds the derived Key and IV. Each Encrypt and Decrypt call builds a new transform from
        /// it, so calls do not share cipher state.
        /// </summary>
        private SymmetricAlgorithm crypt;
        private string algorithmName;
        /// <summary>
        /// Either the caller's bytes or 8 random ones. Export writes it as Base64 so Import can
        /// derive the same key again.
        /// </summary>
        private byte[] salt;

        public int KeySize { get { return crypt.KeySize; } }
        public string AlgorithmName { get { return this.algorithmName; } }
        public byte[] Salt { get { return this.salt; } }

        /// <summary>
        /// Derived classes only
        /// </summary>
        protected Encryptor() { }

        /// <summary>
        /// Encryptor
        /// </summary>
        /// <param name="algorithm">Encryption algorithm - use one from Algorithm enum</param>
        /// <param name="keysize">Key size</param>
        /// <param name="password">Password to use for encryption</param>
        /// <param name="passwordSalt">Secret that password is masked with</param>
        public Encryptor(Algorithm algorithm, KeySizes keysize, string password, byte[] passwordSalt)
        {
            // A null passwordSalt makes Create generate a random salt, which must then be read
            // from Salt or exported to decrypt later.
            Create(algorithm, keysize, password, passwordSalt);
        }
        /// <summary>
        /// Encryptor
        /// </summary>
        /// <param name="eib">Encryptor general parameters</param>
        public Encryptor(EncryptorInfoBlock eib)
        {
            // These defaults are always replaced by the switches below or abandoned by a throw.
            KeySizes keysize = KeySizes.Bits128;
            Algorithm algorithm = Algorithm.AES;

            // Only 128, 192 and 256 are accepted. Any other stored size, such as 64, throws before
            // anything is created.
            switch (eib.KeySize)
            {
                case 128:
                    keysize = KeySizes.Bits128;
                    break;
                case 192:
                    keysize = KeySizes.Bits192;
                    break;
                case 256:
                    keysize = KeySizes.Bits256;
                    break;
                default:
                    throw new Exception("Invalid encryption key size");
            }
            switch (eib.AlgorithmName)
            {
                case "AES":
                    algorithm = Algorithm.AES;
                    break;
                case "RC2":
                    algorithm = Algorithm.RC2;
                    break;
                case "TripleDES":
                    algorithm = Algorithm.TripleDES;
                    break;
                default:
                    throw new Exception("Encryption Algorithm Not Supported");
            }

            // The info block stores the salt as Base64 text. A null or malformed value makes
            // FromBase64String throw before an algorithm is created.
            byte[] key = Convert.FromBase64String(eib.Salt);
            this.Create(algorithm, keysize, eib.Password, key);
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Encrypts specified data into specified stream
        /// </summary>
        /// <param name="data">Data to encode</param>
        /// <param name="stream">Stream to write encrypted data to</param>
        public void Encrypt(byte[] data, Stream stream)
        {
            try
            {
                // The CryptoStream is left undisposed, because disposing it would also close the
                // caller's stream. FlushFinalBlock writes the last PKCS7-padded block. For
                // example, 20 bytes become 32 with AES (16-byte blocks) or 24 with TripleDES or
                // RC2 (8-byte blocks), and a 16-byte input gains a whole extra block.
                CryptoStream c = new CryptoStream(stream, crypt.CreateEncryptor(), CryptoStreamMode.Write);
                c.Write(data, 0, data.Length);
                c.FlushFinalBlock();
            }
            catch (Exception ex)
            {
                throw new Exception("Encryption Failed", ex);
            }
        }

        /// <summary>
        /// Decrypts data coming from specified stream
        /// </summary>
        /// <param name="stream">Stream to read encoded data from</param>
        /// <returns>Decoded data</returns>
        public byte[] Decrypt(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            MemoryStream ret = new MemoryStream();

            try
            {
                CryptoStream c = new CryptoStream(stream, crypt.CreateDecryptor(), CryptoStreamMode.Read);
                byte[] buff = new byte[256];
                int read = 0;
                // Reads 256 bytes at a time until Read returns 0. The padding is stripped at the
                // end, and a wrong password or salt usually shows up there as a
                // CryptographicException, wrapped below.
                while ((read = c.Read(buff, 0, buff.Length)) != 0)
                {
                    ret.Write(buff, 0, read);
                }

                return ret.ToArray();
            }
            catch (Exception ex)
            {
                throw new Exception("Decryption Failed", ex);
            }
            finally
            {
                // The return value is already computed by ToArray before this close runs.
                ret.Close();
            }
        }

        /// <summary>
        /// Inverse of Encrypt(string): expects Base64 ciphertext and decodes the plaintext with
        /// Encoding.Default. Both sides must therefore run with the same default encoding.
        /// </summary>
        public string Decrypt(string s)
        {
            byte[] b = Convert.FromBase64String(s);
            using (MemoryStream ms = new MemoryStream(b))
            {
                byte[] data = this.Decrypt(ms);
                return System.Text.Encoding.Default.GetString(data);
            }
        }

        /// <summary>
        /// Inverse of Encrypt(string, Stream). The decrypted bytes are Base64 text, which is
        /// decoded a second time to get the original string.
        /// </summary>
        public string DecryptToString(Stream stream)
        {
            byte[] data = this.Decrypt(stream);
            byte[] clear = Convert.FromBase64String(System.Text.Encoding.Default.GetString(data));
            return System.Text.Encoding.Default.GetString(clear);
        }

        /// <summary>
        /// Encrypts specified string into specified stream
        /// </summary>
        /// <param name="text">String to encoded</param>
        /// <param name="stream">Stream to write encoded data to</param>
        public void Encrypt(string text, Stream stream)
        {
            // The text is Base64-encoded before encryption. For example, "Hi" gives bytes 48 69,
            // then "SGk=" (4 bytes), which AES encrypts into one 16-byte block.
            byte[] data = System.Text.Encoding.Default.GetBytes(Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(text)));

            this.Encrypt(data, stream);
        }

        /// <summary>
        /// Encrypts the raw bytes without the inner Base64 step and returns the ciphertext as
        /// Base64, for Decrypt(string).
        /// </summary>
        public string Encrypt(string s)
        {
            byte[] data = System.Text.Encoding.Default.GetBytes(s);

            using (MemoryStream ms = new MemoryStream())
            {
                this.Encrypt(data, ms);
                ms.Seek(0, SeekOrigin.Begin);
                byte[] buffer = new byte[ms.Length];
                // GetBuffer returns the whole internal array, which can be longer than the data.
                // Only ms.Length bytes are therefore copied before Base64 encoding.
                Array.Copy(ms.GetBuffer(), 0, buffer, 0, ms.Length);
                return Convert.ToBase64String(buffer);
            }
        }

        /// <summary>
        /// Encrypts specified file into specified destination
        /// </summary>
        /// <param name="fileToEncrypt">File to encrypt</param>
        /// <param name="destination">Destination of written encrypted data</param>
        public void EncryptFile(string fileToEncrypt, string destination)
        {
            // The whole source file is read into memory and closed before the destination is
            // opened with FileMode.Create. Source and destination may therefore be the same path,
            // and any existing destination is overwritten.
            FileStream fsIn = File.Open(fileToEncrypt, FileMode.Open);

            try
            {
                byte[] buff = new byte[fsIn.Length];
                fsIn.Read(buff, 0, buff.Length);
                fsIn.Close();
                fsIn.Dispose();
                // Cleared so the finally block closes only the stream that is open at that moment.
                fsIn = null;

                fsIn = File.Open(destination, FileMode.Create);
                Encrypt(buff, fsIn);
            }
            catch (Exception ex)
            {
                throw new Exception("File Encryption Failed", ex);
            }
            finally
            {
                if (fsIn != null)
                {
                    fsIn.Close();
                    fsIn.Dispose();
                }
            }
        }

        /// <summary>
        /// Decrypts specified file into specified destination
        /// </summary>
        /// <param name="fileToDecrypt">File to encrypted data</param>
        /// <param name="destination">Destination of written decrypted data</param>
        public void DecryptFile(string fileToDecrypt, string destination)
        {
            // Decrypts the whole file into memory before opening the destination. A failed
            // decryption leaves the destination untouched, and the destination may be the same
            // path as the source.
            FileStream fsIn = File.Open(fileToDecrypt, FileMode.Open);

            try
            {
                byte[] data = Decrypt(fsIn);
                fsIn.Close();
                fsIn.Dispose();
                fsIn = null;

                fsIn = File.Open(destination, FileMode.Create);
                fsIn.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                throw new Exception("File Decryption Failed", ex);
            }
            finally
            {
                if (fsIn != null)
                {
                    fsIn.Close();
                    fsIn.Dispose();
                }
            }
        }

        /// <summary>
        /// Exports settings of this encryptor (algorithm, key size, password and salt).
        /// </summary>
        /// <param name="filename">File containg exported encryptor info block</param>
        public void Export(string filename, string password)
        {
            // Writes an empty product name.
            Export(filename, password, "");
        }

        /// <summary>
        /// The encryptor does not keep its password, so the caller must pass the one used at
        /// construction for Import to derive the same key and IV. The password is written into the
        /// XML as given.
        /// </summary>
        public void Export(string filename, string password, string productName)
        {
            TextWriter tw = null;
            EncryptorInfoBlock eib = new EncryptorInfoBlock(this.AlgorithmName, this.KeySize, password, Convert.ToBase64String(this.salt));
            eib.ProductName = productName;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(EncryptorInfoBlock));
                tw = new StreamWriter(filename);
                ser.Serialize(tw, eib);

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (tw != null)
                    tw.Close();
            }
        }

        /// <summary>
        /// Exceptions pass through unchanged here. The private overload used for the product name
        /// wraps them instead.
        /// </summary>
        public static Encryptor Import(string filename)
        {
            TextReader tr = null;
            XmlSerializer ser = new XmlSerializer(typeof(EncryptorInfoBlock));

            try
            {
                tr = new StreamReader(filename);
                return new Encryptor(ser.Deserialize(tr) as EncryptorInfoBlock);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (tr != null)
                    tr.Close();
            }
        }
        /// <summary>
        /// Errors arrive wrapped as "Failed to import encryption settings", with the original as
        /// the inner exception.
        /// </summary>
        public static Encryptor Import(string filename, out string productName)
        {
            EncryptorInfoBlock eib;
            Encryptor enc = Encryptor.Import(filename, out eib);
            productName = eib.ProductName;
            return enc;
        }

        /// <summary>
        /// Clear disposes the algorithm object, so this encryptor cannot encrypt or decrypt
        /// afterwards.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (this.disposed) return;
            if (disposing)
            {
                this.crypt.Clear();
            }
            this.disposed = true;
        }

        /// <summary>
        /// Selects the algorithm, fixes the salt, then derives the key and IV in a set order.
        /// Changing the hash, the order or the sizes makes earlier ciphertext undecryptable.
        /// </summary>
        private void Create(Algorithm algorithm, KeySizes keysize, string password, byte[] passwordSalt)
        {
            switch (algorithm)
            {
                case Algorithm.AES:
                    this.crypt = Rijndael.Create();
                    this.algorithmName = "AES";
                    break;
                case Algorithm.TripleDES:
                    this.crypt = TripleDES.Create();
                    this.algorithmName = "TripleDES";
                    break;
                case Algorithm.RC2:
                    this.crypt = RC2.Create();
                    this.algorithmName = "RC2";
                    break;
                default: throw new Exception("Encryption Algorithm Not Supported");
            }

            this.salt = (passwordSalt == null) ? RandomSalt(8) : passwordSalt;
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(password, this.salt);
            pdb.HashName = "SHA1";
            // Set before derivation, because the key length requested below is read from KeySize.
            this.crypt.KeySize = (int)keysize;
            this.crypt.Padding = PaddingMode.PKCS7;
            // Both values come from the same PasswordDeriveBytes output, which continues across
            // GetBytes calls, so the key must be taken first. For example, AES-256 takes 32 key
            // bytes and then 16 IV bytes, and TripleDES-192 takes 24 and then 8.
            this.crypt.Key = pdb.GetBytes(this.crypt.KeySize / 8);
            this.crypt.IV = pdb.GetBytes(this.crypt.BlockSize / 8);
        }

        private static Encryptor Import(string filename, out EncryptorInfoBlock eib)
        {
            TextReader tr = null;
            try
            {
                XmlSerializer ser = new XmlSerializer(typeof(EncryptorInfoBlock));
                tr = new StreamReader(filename);
                eib = ser.Deserialize(tr) as EncryptorInfoBlock;
                return new Encryptor(eib);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to import encryption settings", ex);
            }
            finally 
            { 
                if(tr!=null)
                    tr.Close();
            }
        }

        /// <summary>
        /// Fills the array from the cryptographic random generator. Create asks for 8 bytes; a
        /// length below 1 throws.
        /// </summary>
        private byte[] RandomSalt(int length)
        {
            if (length < 1)
            {
                throw new ArgumentException("Length must be greater than 1");
            }

            byte[] data = new byte[length];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(data);

            return data;
        }
    }
}
