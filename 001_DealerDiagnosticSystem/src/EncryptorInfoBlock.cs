/*
 * Holds an encryptor's settings (key size, algorithm name, password and salt) so that
 * XmlSerializer can write and read them as XML. Each value is a child element under the root
 * element named by XmlRootAttribute, and the product name is an attribute on that root.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace DealerDiagnosticSystem
{
    [XmlRootAttribute("PRIVIVANEncryptorExport")]
    public class EncryptorInfoBlock
    {
        private int keySize;
        private string algorithmName;
        private string salt;
        private string password;
        private string productName;

        [XmlElementAttribute("KeySize")]
        public int KeySize
        {
            get { return keySize; }
            set { keySize = value; }
        }
        [XmlElementAttribute("AlgorithmName")]
        public string AlgorithmName
        {
            get { return algorithmName; }
            set { algorithmName = value; }
        }
        [XmlElementAttribute("Password")]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        [XmlElementAttribute("Salt")]
        public string Salt
        {
            get { return salt; }
            set { salt = value; }
        }

        /// <summary>
        /// Written as an attribute rather than a child element. The public constructor never sets
        /// it, so it stays null unless assigned, and XmlSerializer then leaves the attribute out.
        /// </summary>
        [XmlAttributeAttribute("Product")]
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        public EncryptorInfoBlock(string algorithmName, int keysize, string password, string salt)
        {
            this.keySize = keysize;
            this.algorithmName = algorithmName;
            this.password = password;
            this.salt = salt;
        }

        /// <summary>
        /// Leaves KeySize at 0 and every string null until the properties are set.
        /// </summary>
        protected EncryptorInfoBlock()
        {
        }
    }
}
