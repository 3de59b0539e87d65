/*
 * Version block nested in entitlement payloads. Null fields are left out of the JSON, so when only
 * appName and appVersion are set, udc and imc never appear.
 */
using Newtonsoft.Json;

namespace GarneVel.ModernPreloadAddin.ParametersTypes.UDC
{
    public class ComponentVersion
    {
        [JsonProperty("udc", NullValueHandling = NullValueHandling.Ignore)]
        public string Udc { get; set; }

        [JsonProperty("imc", NullValueHandling = NullValueHandling.Ignore)]
        public string Imc { get; set; }

        [JsonProperty("appName", NullValueHandling = NullValueHandling.Ignore)]
        public string AppName { get; set; }

        [JsonProperty("appVersion", NullValueHandling = NullValueHandling.Ignore)]
        public string AppVersion { get; set; }
    }
}
