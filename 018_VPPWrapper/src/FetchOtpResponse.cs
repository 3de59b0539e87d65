/*
 * JSON shape of a backend reply, mapping the "data", "success" and "errors" fields onto string
 * properties and a list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
 

namespace VPPWrapper
{
    public class FetchOtpResponse
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("success")]
        public string Success { get; set; }

        [JsonProperty("errors")]
        public List<string> Errors { get; set; }
    }

   
}
