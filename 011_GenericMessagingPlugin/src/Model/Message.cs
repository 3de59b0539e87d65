/*
 * One marketing message as read from JSON. Most fields stay raw strings, including dates, priority
 * and RequestRequired, so the code that reads them must parse them. The rule blocks stay untyped
 * JToken trees. Id is a Guid and AudienceTest a bool, so Newtonsoft must be able to convert those
 * JSON values. SessionId and SourceType are JsonIgnore: they never travel in JSON and have to be
 * set in code after deserializing.
 */
using System;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GenericMessagingPlugin.Model
{
	/// <summary>
	/// Model class represents a unit of marketing message
	/// </summary>
	public class Message : Serialization<Message>
	{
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

		[JsonProperty("Aumid")]
		public string AppUserModelId { get; set; }

		[JsonProperty("Pfn")]
		public string PackageFamilyName { get; set; }

		[JsonProperty("TemplateName")]
		public string TemplateName { get; set; }

		[JsonProperty("Timespan")]
		public string Timespan { get; set; }

		/// <summary>
		/// Holds XML text; WebAppNotification.FromMessage parses it with XmlSerializer into a Toast
		/// to get the title, content and launch.
		/// </summary>
		[JsonProperty("TemplateData")]
		public string TemplateData { get; set; }

		[JsonProperty("CommonRules")]
		public JToken CommonRules { get; set; }

		[JsonProperty("SmartMessageRules")]
		public JToken SmartMessageRules { get; set; }

		[JsonProperty("DisplayStartDate")]
		public string DisplayStartDate { get; set; }

		[JsonProperty("DisplayEndDate")]
		public string DisplayEndDate { get; set; }

		[JsonProperty("AudienceTest")]
		public bool AudienceTest { get; set; }

		[JsonProperty("Initiative")]
		public string Initiative { get; set; }

		[JsonIgnore]
		public string SessionId { get; set; }

		[JsonIgnore]
		public MessageSourceType SourceType { get; set; }
	}
}
