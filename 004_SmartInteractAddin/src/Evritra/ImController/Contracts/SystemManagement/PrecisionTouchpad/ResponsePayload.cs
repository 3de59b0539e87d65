/*
 * Reply body for precision-touchpad queries, carrying a support flag and an integer status. The
 * only constructor sets both, so C# gives the type no parameterless constructor.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    public class ResponsePayload : Serialization<ResponsePayload>
    {
        public ResponsePayload(bool support, int status)
        {
            Support = support;
            Status = status;
        }

        [JsonProperty("support")]
        public bool Support { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
