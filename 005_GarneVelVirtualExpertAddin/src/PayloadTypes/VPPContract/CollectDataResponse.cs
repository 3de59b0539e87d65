/*
 * Result payload of data collection, repeating the numeric error code and its message under
 * lastError and lastErrorMessage.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.VirtualExpertAddin.PayloadTypes.VPPContract
{
    public class CollectDataResponse:Serialization<CollectDataResponse>
    {
        [JsonProperty("lastError")]
        public int LastError { get; set; }
        [JsonProperty("lastErrorMessage")]
        public string LastErrorMessage { get; set; }
    }
}
