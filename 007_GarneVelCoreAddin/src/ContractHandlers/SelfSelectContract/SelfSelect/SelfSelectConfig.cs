/*
 * Holds the three self-select strings exchanged as JSON under the keys customtags, segment and
 * smbRole; a null field counts as not supplied when an update is merged.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    public class SelfSelectConfig : Serialization<SelfSelectConfig>
    {
        [JsonProperty("customtags")]
        public string CustomTags { get; set; }

        [JsonProperty("segment")]
        public string Segment { get; set; }

        [JsonProperty("smbRole")]
        public string SmbRole { get; set; }
    }
}
