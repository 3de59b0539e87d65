/*
 * Newtonsoft payload for processor details, all held as strings. FromJson deserializes it, and
 * ToString and ToJson return identical JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class CpuInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("vendor")]
        public string Vendor { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// AddressWidth is a string here, so any numeric value arrives as text and needs no parsing
        /// in this class.
        /// </summary>
        [JsonProperty("addressWidth")]
        public string AddressWidth { get; set; }

        public static CpuInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<CpuInfo>(jsonPayload);
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
