/*
 * Newtonsoft payload for a single partition: drive letter, size and available space. FromJson
 * reads it, and ToString and ToJson produce the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Partition
    {
        [JsonProperty("driveLetter")]
        public string DriveLetter { get; set; }

        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        /// <summary>
        /// Uses the same "avaliableSize" key as MemoryUsageInfo. Both sizes are longs, so they can
        /// exceed the int range.
        /// </summary>
        [JsonProperty("avaliableSize")]
        public long AvaliableSize { get; set; }

        public static Partition FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Partition>(jsonPayload);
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
