// Stand-in for the DSLCommon library: XmlSerializer based (de)serialization.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DSLCommon
{
    public static class Serializer
    {
        /// <summary>
        /// XML of the object, without declaration and without the xsi/xsd namespaces.
        /// </summary>
        public static string SerializeObject<T>(T value)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (StringWriter text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, settings))
                {
                    new XmlSerializer(typeof(T)).Serialize(writer, value, namespaces);
                }
                return text.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static XmlElement GetXMLElement(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            return doc.DocumentElement;
        }
    }
}
