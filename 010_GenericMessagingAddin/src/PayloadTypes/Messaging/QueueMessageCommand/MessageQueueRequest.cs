using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    /// <summary>The payload types of Queue-Message.</summary>
    public static class QueueMessageCommand
    {
        /// <summary>
        /// A request to show a message: its id and the app it belongs to; the message file when it
        /// is not in a digest; substitutions for the message's text.
        /// </summary>
        [XmlRoot(ElementName = "MessageQueueRequest")]
        public sealed class MessageQueueRequest : Serialization<MessageQueueRequest>
        {
            [JsonProperty(@"id")]
            [XmlAttribute(AttributeName = "id")]
            public string Id { get; set; }

            [JsonProperty(@"associatedApp")]
            [XmlAttribute(AttributeName = "associatedApp")]
            public string AssociatedApp { get; set; }

            [JsonProperty(@"fileLocation")]
            [XmlAttribute(AttributeName = "fileLocation")]
            public string FileLocation { get; set; }

            [JsonProperty(@"resources")]
            [XmlArray(ElementName = "Resources")]
            [XmlArrayItem(ElementName = "Resource")]
            public List<KeyValue> Resources { get; set; }
        }

        public sealed class KeyValue
        {
            [JsonProperty(@"key")]
            [XmlAttribute(AttributeName = "key")]
            public string Key { get; set; }

            [JsonProperty(@"value")]
            [XmlAttribute(AttributeName = "value")]
            public string Value { get; set; }
        }
    }
}
