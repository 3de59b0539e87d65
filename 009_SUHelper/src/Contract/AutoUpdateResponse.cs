/*
 * Status field that SUAgent reads from the payload of a successful RPC reply.
 */
using Newtonsoft.Json;

namespace SUHelper.Contract
{
    public class AutoUpdateResponse
    {
        [JsonProperty(PropertyName = "status")]
        public string Status { get; set; }
    }
}
