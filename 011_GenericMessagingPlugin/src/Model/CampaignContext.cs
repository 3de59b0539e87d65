/*
 * Serializable context object sent inside a campaign request. Every property is a plain string,
 * and the JSON keys follow the attribute names, not the property names.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Model class for a "context" object within /campaign API request.
	/// </summary>
	public class CampaignContext : Serialization<CampaignContext>
	{
		/// <summary>
		/// Only this key is lowercase and differs from its property name; every other key matches
		/// its property exactly.
		/// </summary>
		[JsonProperty("lang")]
		public string Language { get; set; }

		[JsonProperty("Brand")]
		public string Brand { get; set; }

		[JsonProperty("GEO")]
		public string GEO { get; set; }

		[JsonProperty("Family")]
		public string Family { get; set; }

		[JsonProperty("MTM")]
		public string MTM { get; set; }

		[JsonProperty("OEM")]
		public string OEM { get; set; }

		[JsonProperty("Segment")]
		public string Segment { get; set; }

		[JsonProperty("SmbRole")]
		public string SmbRole { get; set; }

		[JsonProperty("EnclosureType")]
		public string EnclosureType { get; set; }
	}
}
