/*
 * Newtonsoft payload for operating system details, all held as strings except the S mode flag.
 * FromJson reads it, and ToString and ToJson return the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class OperatingSystemInfo
    {
        [JsonProperty("sku")]
        public string Sku { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("bitness")]
        public string Bitness { get; set; }

        /// <summary>
        /// Kept as a string, so no date parsing or format check happens in this class.
        /// </summary>
        [JsonProperty("firstRunDate")]
        public string FirstRunDate { get; set; }

        [JsonProperty("geo")]
        public string Geo { get; set; }

        [JsonProperty("locale")]
        public string Locale { get; set; }

        /// <summary>
        /// Written under the key "isSmode" with a lowercase m, unlike the property name IsSMode.
        /// Defaults to false when absent.
        /// </summary>
        [JsonProperty("isSmode")]
        public bool IsSMode { get; set; }

        public static OperatingSystemInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<OperatingSystemInfo>(jsonPayload);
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
