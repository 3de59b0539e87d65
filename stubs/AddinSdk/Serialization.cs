// Stand-in for the add-in SDK's serialisation helpers (Evritra.VantageService.Utilities.SerializeUtil):
// JSON through Newtonsoft.Json, XML through XmlSerializer.
using System.IO;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public class Serialization<T>
    {
        public static T FromJson(string json) => JsonConvert.DeserializeObject<T>(json);
        public static T FromXml(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public string ToJson() => JsonConvert.SerializeObject(this);
        public string ToIntentedJson() => JsonConvert.SerializeObject(this, Formatting.Indented);
        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }

    public static class SerializeUtil
    {
        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
        public static string ToIntentedJson(this object value) => JsonConvert.SerializeObject(value, Formatting.Indented);
        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
