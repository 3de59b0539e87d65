/*
 * JSON response for a setting read, carrying the looked-up string under the property value.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract
{
    public class ReadSettingResponse : Serialization<ReadSettingResponse>
    {
        [JsonProperty("value")]
        public string Value { get; set; }
    }
}
