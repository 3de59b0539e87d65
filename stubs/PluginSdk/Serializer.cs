// Stand-in for the plug-in SDK's serializer (Evritra.Modern.Utilities.Services.Serializer): objects
// to XML through XmlSerializer; text back to objects from XML, or from JSON when the text is JSON
// (empty text is no XML: reading it fails, as XmlSerializer does).
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static string Serialize(object value)
        {
            if (value == null)
            {
                return null;
            }
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");
            using (var writer = new StringWriter())
            using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(value.GetType()).Serialize(xml, value, namespaces);
                xml.Flush();
                return writer.ToString();
            }
        }

        public static string Serialize<T>(T value) => Serialize((object)value);

        public static T Deserialize<T>(string text)
        {
            var trimmed = (text ?? "").TrimStart();
            if (trimmed.Length > 0 && !trimmed.StartsWith("<"))
            {
                return JsonConvert.DeserializeObject<T>(trimmed);
            }
            using (var reader = new StringReader(trimmed))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
