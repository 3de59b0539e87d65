/*
 * Serializable model of a campaign channel; Newtonsoft maps its Id, Name and Type strings and a
 * Messages array from JSON keys of the same names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	public class CampaignChannel : Serialization<CampaignChannel>
	{
		[JsonProperty("Id")]
		public string Id { get; set; }

		[JsonProperty("Name")]
		public string Name { get; set; }

		[JsonProperty("Type")]
		public string Type { get; set; }

		[JsonProperty("Messages")]
		public Message[] Messages { get; set; }
	}
}
