/*
 * Newtonsoft payload wrapping a list of PhysicalDisk under the key "disks", with FromJson to read
 * it and identical ToString and ToJson to write it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class DiskInfo
    {
        /// <summary>
        /// If "disks" is absent, Disks stays null rather than becoming an empty list.
        /// </summary>
        [JsonProperty("disks")]
        public IList<PhysicalDisk> Disks { get; set; }

        public static DiskInfo FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<DiskInfo>(jsonPayload);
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
