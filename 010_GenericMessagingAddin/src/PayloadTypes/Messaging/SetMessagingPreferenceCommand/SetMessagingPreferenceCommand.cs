/*
 * Describes the request body that sets messaging preferences: one app id with an array of
 * category-id and preference pairs. It reads from JSON, or from XML where the categories sit in a
 * CategoryList of Category elements.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging.SetMessagingPreferenceCommand
{
    /// <summary>Request to set the messaging preferences of an app's categories.</summary>
    [XmlRoot(ElementName = "MessagingPreferenceSetRequest")]
    public sealed class MessagingPreferenceSetRequest : Serialization<MessagingPreferenceSetRequest>
    {
        [JsonProperty(@"appPreference")]
        [XmlElement(ElementName = "AppPreference")]
        public ApplicationSetPreference AppPreference { get; set; }
    }

    [XmlRoot(ElementName = "ApplicationPreference")]
    public sealed class ApplicationSetPreference
    {
        [JsonProperty(@"appId")]
        [XmlAttribute(AttributeName = "appId")]
        public string AppId { get; set; }

        [JsonProperty(@"categoryList")]
        [XmlArray(ElementName = "CategoryList")]
        [XmlArrayItem(ElementName = "Category")]
        public CategorySetPreference[] CategoryList { get; set; }
    }

    public sealed class CategorySetPreference
    {
        [JsonProperty(@"categoryId")]
        [XmlAttribute(AttributeName = "categoryId")]
        public string CategoryId { get; set; }

        /// <summary>
        /// PreferencesManager stores Disabled and DisallowAlways as off and every other value as
        /// on. A category that the policy manages is refused whatever this value is.
        /// </summary>
        [JsonProperty(@"value")]
        [XmlAttribute(AttributeName = "value")]
        public Preference Value { get; set; }
    }
}
