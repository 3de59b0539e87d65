/*
 * Newtonsoft payload for one network adapter's name and transfer speeds. FromJson reads it, and
 * ToString and ToJson return the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class NetworkAdapterInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// The unit appears only in the JSON key ("downloadSpeedKBps"), not in the property name.
        /// NetworkInfo uses "Bps" keys for properties with the same names.
        /// </summary>
        [JsonProperty("downloadSpeedKBps")]
        public double DownloadSpeed { get; set; }

        [JsonProperty("uploadSpeedKBps")]
        public double UploadSpeed { get; set; }

        public static NetworkAdapterInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<NetworkAdapterInfo>(jsonPayload);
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
