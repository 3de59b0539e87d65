/*
 * Reports the outcome of a messaging request as a result value and a description text. Both are
 * written as JSON properties or as XML attributes of a MessageRequestResult element.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    /// <summary>The answer to Queue-Message and Set-MessagingPreference.</summary>
    [XmlRoot(ElementName = "MessageRequestResult")]
    public sealed class MessageRequestResult : Serialization<MessageRequestResult>
    {
        [JsonProperty(@"result")]
        [XmlAttribute(AttributeName = "result")]
        public Result Result { get; set; }

        [JsonProperty(@"description")]
        [XmlAttribute(AttributeName = "description")]
        public string Description { get; set; }
    }
}
