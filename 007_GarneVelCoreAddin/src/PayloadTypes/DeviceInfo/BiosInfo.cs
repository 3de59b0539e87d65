/*
 * Newtonsoft payload for BIOS and system identification strings. Each property is written under
 * the camelCase key in its JsonProperty attribute. FromJson deserializes a payload, and ToString
 * and ToJson produce the same serialized text. Keys missing from the input leave the matching
 * property null.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class BiosInfo
    {
        /// <summary>
        /// The JSON key, not the property name, is what readers of this payload see. Renaming the
        /// property keeps the wire format, but changing the attribute does not.
        /// </summary>
        [JsonProperty("manufacturer")]
        public string Manufacturer { get; set; }

        [JsonProperty("biosVersion")]
        public string BiosVersion { get; set; }

        [JsonProperty("biosDate")]
        public string BiosDate { get; set; }

        [JsonProperty("ecVersion")]
        public string EcVersion { get; set; }

        [JsonProperty("family")]
        public string Family { get; set; }

        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("enclosureType")]
        public string EnclosureType { get; set; }

        [JsonProperty("mtm")]
        public string Mtm { get; set; }

        [JsonProperty("mt")]
        public string Mt { get; set; }

        [JsonProperty("brand")]
        public string Brand { get; set; }

        [JsonProperty("subBrand")]
        public string SubBrand { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        public static BiosInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<BiosInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// Same output as ToString. Either can be used where a JSON string is needed.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
