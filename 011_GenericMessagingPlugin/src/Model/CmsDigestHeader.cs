/*
 * Decoded header of a CMS digest token, mapping the JWT-style alg and typ keys to readable names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	public class CmsDigestHeader : Serialization<CmsDigestHeader>
	{
		[JsonProperty("alg")]
		public string Algorithm { get; set; }

		[JsonProperty("typ")]
		public string Type { get; set; }
	}
}
