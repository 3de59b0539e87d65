// Stand-in for the add-in SDK's XML string serializer (Evritra.VantageService.Utilities.SerializeUtil.XmlStringSerializer).
using System.IO;
using System.Xml.Serialization;

namespace Evritra.VantageService.Utilities.SerializeUtil
{
    public static class XmlStringSerializer
    {
        public static string Serialize(object value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(value.GetType()).Serialize(writer, value);
                return writer.ToString();
            }
        }
    }
}
