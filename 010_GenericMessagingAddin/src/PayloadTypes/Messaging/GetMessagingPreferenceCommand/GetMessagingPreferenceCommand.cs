/*
 * Request and response shapes for reading messaging preferences, usable as JSON or XML. A request
 * names an app and a language, and the response wraps one ApplicationPreference holding that app's
 * category preferences.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging.GetMessagingPreferenceCommand
{
    [XmlRoot(ElementName = "MessagingPreferenceGetRequest")]
    public sealed class MessagingPreferenceGetRequest : Serialization<MessagingPreferenceGetRequest>
    {
        [JsonProperty(@"appId")]
        [XmlAttribute(AttributeName = "appId")]
        public string AppId { get; set; }

        /// <summary>
        /// The key is Lang in both JSON and XML, capitalized unlike appId.
        /// </summary>
        [JsonProperty(@"Lang")]
        [XmlAttribute(AttributeName = "Lang")]
        public string Lang { get; set; }
    }

    [XmlRoot(ElementName = "MessagingPreferenceGetResponse")]
    public sealed class MessagingPreferenceGetResponse : Serialization<MessagingPreferenceGetResponse>
    {
        [JsonProperty(@"appPreference")]
        [XmlElement(ElementName = "AppPreference")]
        public ApplicationPreference AppPreference { get; set; }
    }

    [XmlRoot(ElementName = "ApplicationPreference")]
    public sealed class ApplicationPreference : Serialization<ApplicationPreference>
    {
        [JsonProperty(@"appId")]
        [XmlAttribute(AttributeName = "appId")]
        public string AppId { get; set; }

        /// <summary>
        /// In XML the array is a CategoryList element with one Category child per entry; in JSON it
        /// is a plain categoryList array.
        /// </summary>
        [JsonProperty(@"categoryList")]
        [XmlArray(ElementName = "CategoryList")]
        [XmlArrayItem(ElementName = "Category")]
        public CategoryGetPreference[] CategoryList { get; set; }
    }
}
