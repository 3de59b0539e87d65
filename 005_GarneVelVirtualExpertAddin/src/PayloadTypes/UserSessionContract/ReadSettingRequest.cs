/*
 * JSON request for reading a setting, with the key taken from the lower-case property key.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract
{
    public class ReadSettingRequest:Serialization<ReadSettingRequest>
    {
        [JsonProperty("key")]
        public string Key { get; set; }
    }
}
