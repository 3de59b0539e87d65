/*
 * Describes a CmsMessageDigest as a header plus a payload, using JWT-style field names (alg, typ,
 * nbf, exp, iat, iss, aud). The time claims stay as strings, so nothing here parses or checks
 * them. The payload also carries the messages and metadata with a token, a count and a hash of
 * revisions.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingAddin.Model
{

    public class CmsDigestHeader : Serialization<CmsDigestHeader>
    {
        [JsonProperty("alg")]
        public string Algorithm { get; set; }

        [JsonProperty("typ")]
        public string Type { get; set; }
    }

    public class CmsDigestMetadata : Serialization<CmsDigestMetadata>
    {
        [JsonProperty("Token")]
        public string Token { get; set; }

        /// <summary>
        /// Count is an int, so a non-numeric value in the JSON fails deserialization.
        /// </summary>
        [JsonProperty("Count")]
        public int Count { get; set; }

        [JsonProperty("HashOfRevisions")]
        public string HashOfRevisions { get; set; }
    }

    public class CmsDigestPayload : Serialization<CmsDigestPayload>
    {
        [JsonProperty("nbf")]
        public string NotBefore { get; set; }

        [JsonProperty("exp")]
        public string Expiration { get; set; }

        [JsonProperty("iat")]
        public string IssuedAt { get; set; }

        [JsonProperty("iss")]
        public string Issuer { get; set; }

        [JsonProperty("aud")]
        public string Audience { get; set; }

        /// <summary>
        /// The JSON key Results maps to Messages, and each entry is deserialized as a Message.
        /// </summary>
        [JsonProperty("Results")]
        public Message[] Messages { get; set; }

        [JsonProperty("Metadata")]
        public CmsDigestMetadata Metadata { get; set; }
    }

    public class CmsMessageDigest : Serialization<CmsMessageDigest>
    {
        [JsonProperty("Header")]
        public CmsDigestHeader Header { get; set; }

        [JsonProperty("Payload")]
        public CmsDigestPayload Payload { get; set; }
    }

}
