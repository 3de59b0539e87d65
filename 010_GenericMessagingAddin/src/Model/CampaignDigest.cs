/*
 * Defines the JSON shapes of campaign requests and digests through Newtonsoft.Json. A
 * CampaignRequest carries user identity, a channel and a CampaignContext of locale and device
 * strings. A CampaignDigest holds metadata and an array of campaigns, each with its messages. The
 * JsonProperty names fix the keys written on serialization, so their mixed casing must be kept.
 */
using System;
using EvritraAppsApi.Models.Identity;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GenericMessagingAddin.Model
{
    public class Campaign : Serialization<Campaign>
    {
        [JsonProperty("Id")]
        public string Id { get; set; }

        [JsonProperty("Description")]
        public string Description { get; set; }

        /// <summary>
        /// The JSON key is Features, yet each entry is read into a Message object, so feature
        /// entries must match the Message shape.
        /// </summary>
        [JsonProperty("Features")]
        public Message[] Messages { get; set; }
    }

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

    public class CampaignDigest : Serialization<CampaignDigest>
    {
        /// <summary>
        /// Kept as a raw JObject, so any metadata shape is accepted without a fixed schema.
        /// </summary>
        [JsonProperty("metadata")]
        public JObject MetaData { get; set; }

        [JsonProperty("results")]
        public Campaign[] Campaigns { get; set; }
    }

    public class CampaignRequest : Serialization<CampaignRequest>
    {
        [JsonProperty("identity")]
        public UserIdentity Identity { get; set; }

        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("context")]
        public CampaignContext Context { get; set; }
    }

    public class CampaignContext : Serialization<CampaignContext>
    {
        /// <summary>
        /// This key is lowercase lang, unlike the capitalized keys that follow.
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
