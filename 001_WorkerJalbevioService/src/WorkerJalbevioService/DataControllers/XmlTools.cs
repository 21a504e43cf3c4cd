/*
 * Turns msg objects into the XML text the reader API takes and parses that text back, both through
 * one XmlSerializer built once for the msg type.
 */
using system.JALBEVIOKernel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace WorkerJalbevioService.DataControllers
{
    public static class XmlTools
    {
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(msg));

        // The JALBEVIO API takes the msg without XML declaration and without namespaces
        public static string CleanXmlJalbevioAPI(msg xmlMsg)
        {
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // An empty prefix bound to the empty namespace keeps the serializer from adding its
            // xmlns:xsi and xmlns:xsd attributes to the root element.
            namespaces.Add(string.Empty, string.Empty);
            XmlWriterSettings settings = new XmlWriterSettings { OmitXmlDeclaration = true };
            using (StringWriter writer = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(writer, settings))
                {
                    serializer.Serialize(xmlWriter, xmlMsg, namespaces);
                }
                // Read only after the XmlWriter is disposed, because disposing flushes its
                // buffered output into the StringWriter.
                return writer.ToString();
            }
        }

        public static msg ConvertToXmlAPI(string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return (msg)serializer.Deserialize(reader);
            }
        }
    }
}
