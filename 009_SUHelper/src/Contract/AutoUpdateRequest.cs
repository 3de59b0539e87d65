/*
 * Envelope sent over RPC. SUAgent fills the first three fields from Constants and puts the
 * options, already serialized to JSON text, into Payload.
 */
using Newtonsoft.Json;


namespace SUHelper.Contract
{
    public class AutoUpdateRequest
    {
        [JsonProperty(PropertyName = "contract")]
        public string Contract { get; set; }

        [JsonProperty(PropertyName = "command")]
        public string Command { get; set; }

        [JsonProperty(PropertyName = "clientId")]
        public string ClientId { get; set; }

        [JsonProperty(PropertyName = "payload")]
        public string Payload { get; set; }
    }
}
