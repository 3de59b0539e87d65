/*
 * Maps the JSON key isQuietPeriod to a bool; a missing key leaves it at its default, false.
 */
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GenericMessagingAddin.Model
{
    public class QuietPeriodResponse : Serialization<QuietPeriodResponse>
    {
        [JsonProperty("isQuietPeriod")]
        public bool IsQuietPeriod { get; set; }
    }
}
