/*
 * Describes the sending application inside a serialized LudpEvent, with Json.NET writing each
 * property under its short key. The three Required.Always properties cannot be null when
 * serializing, while Channel may be left unset.
 */
using Evritra.VantageService.Utilities.DeviceInformation.RegionInformation;

using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    class AppInfo
    {
        [JsonProperty(PropertyName = "a_key", Required = Required.Always)]
        public string AppID { get; set; }

        [JsonProperty(PropertyName = "a_ver", Required = Required.Always)]
        public string AppVersion { get; set; }

        [JsonProperty(PropertyName = "a_name", Required = Required.Always)]
        public string AppName { get; set; }

        [JsonProperty(PropertyName = "a_channel")]
        public DeliveryChannel Channel { get; set; }

    }
}
