/*
 * Describes the reporting device inside a LudpEvent, with Json.NET writing each property under its
 * short key. Every property is Required.Always, so leaving any of them null makes Json.NET fail
 * rather than emit a partial device section.
 */
using Newtonsoft.Json;

namespace Features.Metrics.Models
{
    class DeviceInfo
    {
        [JsonProperty(PropertyName = "d_os", Required = Required.Always)]
        public string OperatingSystem { get; set; }

        [JsonProperty(PropertyName = "d_osver", Required = Required.Always)]
        public string OSVersion { get; set; }

        [JsonProperty(PropertyName = "d_lang", Required = Required.Always)]
        public string Language { get; set; }

        [JsonProperty(PropertyName = "d_geo", Required = Required.Always)]
        public string Geography { get; set; }

        [JsonProperty(PropertyName = "d_brand", Required = Required.Always)]
        public string Brand { get; set; }

        [JsonProperty(PropertyName = "d_subbrand", Required = Required.Always)]
        public string SubBrand { get; set; }

        [JsonProperty(PropertyName = "d_fam", Required = Required.Always)]
        public string Family { get; set; }

        [JsonProperty(PropertyName = "d_mtm", Required = Required.Always)]
        public string MTM { get; set; }

        [JsonProperty(PropertyName = "d_id", Required = Required.Always)]
        public string DeviceID { get; set; }

        /// <summary>
        /// Kept as a string rather than a DateTime, so whatever text the caller formats is sent
        /// verbatim.
        /// </summary>
        [JsonProperty(PropertyName = "d_time", Required = Required.Always)]
        public string TransmissionDate { get; set; }

    }
}
