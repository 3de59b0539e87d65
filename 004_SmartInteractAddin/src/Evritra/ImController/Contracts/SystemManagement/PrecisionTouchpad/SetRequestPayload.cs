/*
 * Request body for the set command, sending the wanted touchpad state as one "status" integer.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    public class SetRequestPayload : Serialization<SetRequestPayload>
    {
        [JsonProperty("status")]
        public int Status { get; set; }
    }
}
