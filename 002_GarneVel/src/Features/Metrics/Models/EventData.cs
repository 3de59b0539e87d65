/*
 * One entry in a LudpEvent's events list; only EventName is required.
 */
using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    class EventData
    {
        [JsonProperty(PropertyName = "e_name", Required = Required.Always)]
        public string EventName { get; set; }

        /// <summary>
        /// Count and Priority are ints, so they serialize as 0 when never set.
        /// </summary>
        [JsonProperty(PropertyName = "e_cnt")]
        public int Count { get; set; }

        [JsonProperty(PropertyName = "e_prty")]
        public int Priority { get; set; }

        [JsonProperty(PropertyName = "e_time")]
        public string OccuranceDate { get; set; }

        /// <summary>
        /// Serialized by its runtime type, so any object the caller attaches appears under e_data.
        /// </summary>
        [JsonProperty(PropertyName = "e_data")]
        public object Data { get; set; }
    }
}
