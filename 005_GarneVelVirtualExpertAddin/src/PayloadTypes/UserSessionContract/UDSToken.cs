/*
 * Token set deserialized from the exchange and refresh responses, using camel-case JSON names.
 * Within TokenManager, only RefreshToken is stored and only AccessToken is passed on, and the
 * expiry fields are plain integers.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract
{
    public class UDSToken:Serialization<UDSToken>
    {
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }

        [JsonProperty("expiresIn")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refreshExpiresIn")]
        public int RefreshExpiresIn { get; set; }

        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }

        [JsonProperty("tokenType")]
        public string TokenType { get; set; }

        [JsonProperty("idToken")]
        public string IDToken { get; set; }
    }
}
