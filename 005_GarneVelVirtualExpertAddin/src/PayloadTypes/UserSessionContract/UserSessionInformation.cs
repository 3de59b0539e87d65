/*
 * Request body for starting a session: the base URI to store and the wust value to exchange for
 * tokens, under camel-case JSON names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract
{
    public class UserSessionInformation:Serialization<UserSessionInformation>
    {
        [JsonProperty("veBffBaseUri")]
        public string VeBffBaseUri { get; set; }

        [JsonProperty("wust")]
        public string Wust { get; set; }
    }
}
