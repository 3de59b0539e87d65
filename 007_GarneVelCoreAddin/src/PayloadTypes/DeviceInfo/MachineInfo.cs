/*
 * Top-level device payload that nests the BIOS, CPU, OS, device spec and memory payload classes
 * under their own keys. Nested objects are serialized inline in one JSON document. FromJson reads
 * the whole tree, and ToString and ToJson write it back identically.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class MachineInfo
    {
        /// <summary>
        /// Defaults to false when "isGaming" is absent from the input.
        /// </summary>
        [JsonProperty("isGaming")]
        public bool IsGaming { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("bios")]
        public BiosInfo Bios { get; set; }

        [JsonProperty("cpu")]
        public CpuInfo Cpu { get; set; }

        [JsonProperty("os")]
        public OperatingSystemInfo Os { get; set; }

        [JsonProperty("deviceSpec")]
        public DeviceSpecInfo DeviceSpec { get; set; }

        /// <summary>
        /// The wire key is spelled "memorys" while the property is Memories. Consumers must use the
        /// key exactly as written.
        /// </summary>
        [JsonProperty("memorys")]
        public IList<MemoryInfo> Memories { get; set; }

        public static MachineInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<MachineInfo>(jsonPayload);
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
