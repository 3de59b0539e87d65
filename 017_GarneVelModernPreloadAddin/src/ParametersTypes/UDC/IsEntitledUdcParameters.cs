/*
 * Is-entitled payload; Device is typed object, so it serializes by its runtime shape, and
 * IsEntitledParameters.ToUdcParameter leaves it null, so it is omitted.
 */
using Newtonsoft.Json;

namespace GarneVel.ModernPreloadAddin.ParametersTypes.UDC
{
    public class IsEntitledUdcParameters : BaseUdcParameter
    {
        [JsonProperty("componentVersion", NullValueHandling = NullValueHandling.Ignore)]
        public ComponentVersion ComponentVersion { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public object Device { get; set; }
    }
}
