using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Model class represents a results of /campaign API
	/// </summary>
	public class Campaign : Serialization<Campaign>
	{
		[JsonProperty("Id")]
		public string Id { get; set; }

		[JsonProperty("Description")]
		public string Description { get; set; }

		/// <summary>
		/// The JSON key "Features" binds to Messages; renaming the attribute breaks deserialization
		/// of campaign results.
		/// </summary>
		[JsonProperty("Features")]
		public Message[] Messages { get; set; }
	}
}
