/*
 * Carries one physical disk's model, media type, size in bytes and partitions as a JSON payload.
 * FromJson and ToJson both go through Json.NET with the camel-case names from the attributes, so
 * text written by ToJson reads back through FromJson. ToString gives the same JSON text as ToJson.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    /// <summary>
    /// One physical drive and the partitions on it that carry a drive letter.
    /// </summary>
    [JsonObject]
    public sealed class PhysicalDisk
    {
        [JsonProperty("model")]
        public string Model { get; set; }

        [JsonProperty("mediaType")]
        public string MediaType { get; set; }

        [JsonProperty("sizeInBytes")]
        public long SizeInBytes { get; set; }

        [JsonProperty("partitions")]
        public IList<Partition> Partitions { get; set; }

        public static PhysicalDisk FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<PhysicalDisk>(jsonPayload);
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
