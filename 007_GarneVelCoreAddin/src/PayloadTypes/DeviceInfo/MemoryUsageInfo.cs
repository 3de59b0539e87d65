/*
 * Newtonsoft payload with total and available memory as longs. FromJson reads it, and ToString and
 * ToJson both emit the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MemoryUsageInfo
    {
        [JsonProperty("totalSizeInBytes")]
        public long TotalSizeInBytes { get; set; }

        /// <summary>
        /// The key is written exactly as "avaliableSize", and the same key is used in Partition.
        /// Renaming it changes the wire format.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static MemoryUsageInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MemoryUsageInfo>(jsonPayload);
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
