/*
 * Request body for the system-change query, serialized through the Serialization base. It has one
 * integer field, "duration".
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace Evritra.ImController.Contracts.SystemManagement.PrecisionTouchpad
{
    public class GetSystemChangePayload : Serialization<GetSystemChangePayload>
    {
        [JsonProperty("duration")]
        public int Duration { get; set; }
    }
}
