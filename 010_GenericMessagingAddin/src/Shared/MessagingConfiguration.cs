/*
 * Describes the XML shape that XmlSerializer maps the messaging engine's configuration onto: a
 * root with three wrapped lists, a cloud section and a timing section. Each leaf value is kept as
 * a string taken straight from its attribute, element or text. Parsing durations, counts and
 * addresses falls to whoever reads the object. The one exception is UpeUrl.UpeLocation, which
 * builds a Uri on demand. A wrapper element missing from the document leaves its array null rather
 * than empty.
 */
using System;
using System.Xml.Serialization;

namespace GenericMessagingAddin.Shared
{
    /// <summary>
    /// The signed config.xml of the messaging engine: message categories, revoked messages,
    /// localized strings, cloud endpoints and queue timing. Read by both the add-in and the plug-in.
    /// </summary>
    [XmlRoot("MessagingConfiguration")]
    public class MessagingConfiguration
    {
        /// <summary>
        /// Serialized as a CategoryList element holding one Category element per entry; the other
        /// arrays follow the same wrapper-and-item pattern under their own names.
        /// </summary>
        [XmlArray("CategoryList")]
        [XmlArrayItem("Category")]
        public Category[] CategoryList { get; set; }

        [XmlArray("RevokedItemList")]
        [XmlArrayItem("Item")]
        public Item[] RevokedItemList { get; set; }

        [XmlArray("LocalizationList")]
        [XmlArrayItem("Localization")]
        public Localization[] LocalizationList { get; set; }

        public CloudConfiguration CloudConfiguration { get; set; }

        public Configuration Configuration { get; set; }
    }

    public class Category
    {
        [XmlAttribute] public string CategoryId { get; set; }
        [XmlAttribute] public string AppId { get; set; }
        /// <summary>d:h:mm:ss</summary>
        [XmlAttribute] public string SessionDuration { get; set; }
        [XmlAttribute] public string SessionSpacing { get; set; }
        [XmlAttribute] public string PerSession { get; set; }
    }

    public class Item
    {
        [XmlAttribute] public string ItemId { get; set; }
    }

    public class Localization
    {
        [XmlAttribute] public string AppId { get; set; }
        [XmlAttribute] public string Lang { get; set; }
        [XmlAttribute] public string Id { get; set; }
        /// <summary>
        /// Holds the element's inner text, while AppId, Lang and Id come from its attributes.
        /// </summary>
        [XmlText] public string Data { get; set; }
    }

    public class CloudConfiguration
    {
        [XmlArray("PublicKeyList")]
        [XmlArrayItem("PublicKey")]
        public PublicKey[] PublicKeyList { get; set; }

        public UpeUrl UpeUrl { get; set; }

        [XmlArray("CmsDigests")]
        [XmlArrayItem("Digest")]
        public Digest[] CmsDigests { get; set; }

        public string MessagePublicKey { get; set; }
    }

    public class PublicKey
    {
        [XmlAttribute] public string KeyValue { get; set; }
    }

    public class UpeUrl
    {
        /// <summary>Comma-separated country codes; empty for every country.</summary>
        [XmlAttribute] public string Country { get; set; }

        /// <summary>
        /// Bound to the attribute named UpeLocation; the property of that name below is the parsed
        /// form and is skipped by the serializer.
        /// </summary>
        [XmlAttribute("UpeLocation")] public string Location { get; set; }

        /// <summary>
        /// Builds a new Uri on each read; a null or empty string gives null, and a relative or
        /// malformed string makes the Uri constructor throw.
        /// </summary>
        [XmlIgnore] public Uri UpeLocation => string.IsNullOrEmpty(Location) ? null : new Uri(Location);
    }

    public class Digest
    {
        [XmlAttribute] public string Name { get; set; }
    }

    public class Configuration
    {
        [XmlAttribute] public string QueuePaddingTimespan { get; set; }
        [XmlAttribute] public string ScheduleMessagePaddingTimeSpan { get; set; }
    }
}
