/*
 * Payload of a CMS digest that keeps the JWT time and issuer claims nbf, exp, iat, iss and aud as
 * strings rather than numbers, plus the messages under "Results" and their metadata.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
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

		[JsonProperty("Results")]
		public Message[] Messages { get; set; }

		[JsonProperty("Metadata")]
		public CmsDigestMetadata Metadata { get; set; }
	}
}
