/*
 * Body of a campaign API request, combining the caller's UserIdentity, a channel string and a
 * CampaignContext, serialized under lowercase keys.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using EvritraAppsApi.Models.Identity;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Model class represents as /campaign API request
	/// </summary>
	public class CampaignRequest : Serialization<CampaignRequest>
	{
		[JsonProperty("identity")]
		public UserIdentity Identity { get; set; }

		[JsonProperty("channel")]
		public string Channel { get; set; }

		[JsonProperty("context")]
		public CampaignContext Context { get; set; }
	}
}
