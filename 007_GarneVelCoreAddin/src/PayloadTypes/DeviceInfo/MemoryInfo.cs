/*
 * Newtonsoft payload describing one memory module, with its type, size and serial number. FromJson
 * reads it, and ToString and ToJson return the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryInfo
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// A long holds sizes past int's 2147483647 limit, for example 17179869184 for 16 GiB.
        /// </summary>
        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("serialNumber")]
        public string SerialNumber { get; set; }

        public static MemoryInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryInfo>(jsonPayload);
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
