/*
 * Turns a value into an XML string in memory. It can leave out the XML declaration, indent the
 * output, and suppress the default xsi and xsd namespace declarations.
 */
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml
{
    /// <summary>
    /// Serializes a value to an XML string (UTF-8) in memory.
    /// </summary>
    public class MemoryXmlSerializer<T>
    {
        /// <summary>
        /// Built once per T and shared, because constructing an XmlSerializer is costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new(typeof(T));

        public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitDefaultNamespaces)
        {
            var settings = new XmlWriterSettings
            {
                OmitXmlDeclaration = omitXmlDeclaration,
                Indent = indent,
                Encoding = new UTF8Encoding(false)
            };
            using var stream = new MemoryStream();
            using (var writer = XmlWriter.Create(stream, settings))
            {
                if (omitDefaultNamespaces)
                {
                    var namespaces = new XmlSerializerNamespaces();
                    // An empty prefix mapped to an empty namespace stops XmlSerializer from adding
                    // its usual xmlns:xsi and xmlns:xsd attributes.
                    namespaces.Add("", "");
                    Serializer.Serialize(writer, value, namespaces);
                }
                else
                    Serializer.Serialize(writer, value);
            }

            // The writer was disposed above, which flushes it, so the stream holds the complete
            // document before it is read.
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}
