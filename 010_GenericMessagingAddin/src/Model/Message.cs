/*
 * Holds one message as carried in digest and campaign payloads. It includes identity, revision,
 * targeting and display-window fields, and the app it targets. It also has a TemplateData string
 * that WebAppNotification.FromMessage parses as toast XML. Dates, priority and the RequestRequired
 * flag stay as strings, and rule blocks stay as raw JSON tokens, so their meaning is decided
 * elsewhere.
 */
using System;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services.Repositories.Messaging;

namespace GenericMessagingAddin.Model
{
    public class Message : Serialization<Message>
    {
        /// <summary>
        /// Id is a Guid, so a JSON value that is not a valid GUID string fails deserialization of
        /// the whole message.
        /// </summary>
        [JsonProperty("Id")]
        public Guid Id { get; set; }

        [JsonProperty("Title")]
        public string Title { get; set; }

        [JsonProperty("LastModified")]
        public string LastModified { get; set; }

        [JsonProperty("Revision")]
        public string Revision { get; set; }

        [JsonProperty("Priority")]
        public string Priority { get; set; }

        [JsonProperty("Category")]
        public string Category { get; set; }

        [JsonProperty("Association")]
        public string Association { get; set; }

        [JsonProperty("DateCreated")]
        public string DateCreated { get; set; }

        [JsonProperty("DateLastUpdated")]
        public string DateLastUpdated { get; set; }

        [JsonProperty("FormatVersion")]
        public string FormatVersion { get; set; }

        [JsonProperty("RequestRequired")]
        public string RequestRequired { get; set; }

        [JsonProperty("MessageType")]
        public string MessageType { get; set; }

        /// <summary>
        /// The short JSON keys Aumid and Pfn map to these longer property names.
        /// </summary>
        [JsonProperty("Aumid")]
        public string AppUserModelId { get; set; }

        [JsonProperty("Pfn")]
        public string PackageFamilyName { get; set; }

        [JsonProperty("TemplateName")]
        public string TemplateName { get; set; }

        [JsonProperty("Timespan")]
        public string Timespan { get; set; }

        [JsonProperty("TemplateData")]
        public string TemplateData { get; set; }

        /// <summary>
        /// JToken keeps each rule block as any JSON shape, whether object, array or value, without
        /// parsing it here.
        /// </summary>
        [JsonProperty(@"CommonRules")]
        public JToken CommonRules { get; set; }

        [JsonProperty(@"SmartMessageRules")]
        public JToken SmartMessageRules { get; set; }

        [JsonProperty(@"DisplayStartDate")]
        public string DisplayStartDate { get; set; }

        [JsonProperty(@"DisplayEndDate")]
        public string DisplayEndDate { get; set; }

        [JsonProperty(@"AudienceTest")]
        public bool AudienceTest { get; set; }

        [JsonProperty(@"Initiative")]
        public string Initiative { get; set; }

        /// <summary>
        /// JsonIgnore keeps SessionId and SourceType out of JSON in both directions, so they hold
        /// defaults after deserialization until code sets them.
        /// </summary>
        [JsonIgnore]
        public string SessionId { get; set; }
        
        [JsonIgnore]
        public MessageSourceType SourceType { get; set; }
    }
}
