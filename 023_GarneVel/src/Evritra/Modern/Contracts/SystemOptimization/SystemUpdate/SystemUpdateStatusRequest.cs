/*
 * Asks for update status. reportProgress and lang are written as XML attributes on the root
 * element and AppName as a child element. There is no constructor, so all three start null.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot("SystemUpdateStatusRequest")]
    public sealed class SystemUpdateStatusRequest : Serialization<SystemUpdateStatusRequest>
    {
        [JsonProperty("reportProgress")]
        [XmlAttribute(AttributeName = "reportProgress")]
        public string reportProgress { get; set; }

        [JsonProperty("lang")]
        [XmlAttribute(AttributeName = "lang")]
        public string lang { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}
