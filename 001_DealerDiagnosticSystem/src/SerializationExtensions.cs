using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace DealerDiagnosticSystem
{
    /// <summary>
    /// XML (data contract) serialization to and from strings, for the dictionaries kept on disk
    /// (LastCase.xml, the vehicle records, the data sets) and sent to the web service.
    /// </summary>
    public static class SerializationExtensions
    {
        public static string Serialize<T>(this T obj)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            StringBuilder sb = new StringBuilder();
            using (XmlWriter writer = XmlWriter.Create(sb, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
                serializer.WriteObject(writer, obj);
            return sb.ToString();
        }

        public static T Deserialize<T>(this string xml)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            using (XmlReader reader = XmlReader.Create(new StringReader(xml)))
                return (T)serializer.ReadObject(reader);
        }
    }
}
