/*
 * Reply to a UNC credential request that carries only a status string, which the constructor
 * starts empty rather than null.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace Evritra.Modern.Contracts.SystemOptimization.SystemUpdate
{
    [XmlRoot("SetUNCCredentialResponse")]
    public sealed class SetUNCCredentialResponse : Serialization<SetUNCCredentialResponse>
    {
        [JsonProperty("status")]
        [XmlElement("Status")]
        public string Status { get; set; }
        public SetUNCCredentialResponse()
        {
            this.Status = string.Empty;
        }
    }
}
