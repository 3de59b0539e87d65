/*
 * Base of every UDC payload: it adds deviceId, and ToString serializes the runtime (derived)
 * object as single-line JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.ModernPreloadAddin.ParametersTypes.UDC
{
    public abstract class BaseUdcParameter
    {
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        public override string ToString()
        {
            return JObject.FromObject(this).ToString(Formatting.None);
        }
    }
}
