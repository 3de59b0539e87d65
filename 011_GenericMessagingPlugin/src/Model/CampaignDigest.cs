/*
 * Result of a campaign digest call: the metadata is kept untyped as a raw JObject, beside an array
 * of parsed Campaign objects.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GenericMessagingPlugin.Model
{
	public class CampaignDigest : Serialization<CampaignDigest>
	{
		[JsonProperty("metadata")]
		public JObject MetaData { get; set; }

		[JsonProperty("results")]
		public Campaign[] Campaigns { get; set; }
	}
}
