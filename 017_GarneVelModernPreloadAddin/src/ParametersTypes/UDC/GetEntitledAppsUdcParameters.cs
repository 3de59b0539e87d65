/*
 * Entitled-apps payload; componentVersion and device are omitted when null, and
 * GetEntitledAppsParameters.ToUdcParameter never sets Device.
 */
using Newtonsoft.Json;

namespace GarneVel.ModernPreloadAddin.ParametersTypes.UDC
{
    public class GetEntitledAppsUdcParameters : BaseUdcParameter
    {
        [JsonProperty("componentVersion", NullValueHandling = NullValueHandling.Ignore)]
        public ComponentVersion ComponentVersion { get; set; }

        [JsonProperty("device", NullValueHandling = NullValueHandling.Ignore)]
        public string Device { get; set; }
    }
}
