/*
 * Requests update information for a language and an app name. Both are child XML elements, named
 * in camelCase in JSON, and both start null.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot("UpdateInformationRequest")]
    public sealed class UpdateInformationRequest : Serialization<UpdateInformationRequest>
    {
        [JsonProperty("language")]
        [XmlElement(ElementName = "Language")]
        public string Language { get; set; }

        [JsonProperty("appName")]
        [XmlElement("AppName")]
        public string AppName { get; set; }
    }
}
