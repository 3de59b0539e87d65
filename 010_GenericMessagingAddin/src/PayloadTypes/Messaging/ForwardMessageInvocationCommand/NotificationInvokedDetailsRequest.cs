/*
 * Carries the arguments string of an invoked notification. It is read from the JSON key arguments,
 * or from an XML attribute of that name on a NotificationInvokedDetails root.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand
{
    [XmlRoot(ElementName = "NotificationInvokedDetails")]
    public sealed class NotificationInvokedDetailsRequest : Serialization<NotificationInvokedDetailsRequest>
    {
        [JsonProperty(@"arguments")]
        [XmlAttribute(AttributeName = "arguments")]
        public string Arguments { get; set; }
    }
}
