/*
 * Newtonsoft payload pairing a GPU name with a numeric utilization. FromJson reads it, and
 * ToString and ToJson return the same JSON.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.DeviceInfo
{
    [JsonObject]
    public sealed class Gpu
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// A double with no range check here. If the key is missing, the value is 0.
        /// </summary>
        [JsonProperty("utilization")]
        public double Utilization { get; set; }

        public static Gpu FromJson(string jsonPayload)
        {
            return JsonConvert.DeserializeObject<Gpu>(jsonPayload);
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
