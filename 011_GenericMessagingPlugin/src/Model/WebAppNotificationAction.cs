using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// This class is for 'launch' part of a notification to construct the launch action.
	/// </summary>
	public class WebAppNotificationAction : Serialization<WebAppNotificationAction>
	{
		/// <summary>
		/// The value of each "actions" entry; for example, type "protocol" with its launch string
		/// as param.
		/// </summary>
		[JsonProperty("type")]
		public string Type { get; set; }

		[JsonProperty("param")]
		public string Parameter { get; set; }
	}
}
