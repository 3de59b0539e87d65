/*
 * Response payload holding a single flag under "isQuietPeriod", which is false unless set.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.OOBE
{
    public class QuietPeriodResponse : Serialization<QuietPeriodResponse>
    {
        [JsonProperty("isQuietPeriod")]
        public bool IsQuietPeriod { get; set; }
    }
}
