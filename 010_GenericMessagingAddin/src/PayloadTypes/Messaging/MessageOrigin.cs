/*
 * Message origin, offer or notification, with lowercase XML serialization names.
 */
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    public enum MessageOrigin
    {
        [XmlEnum(Name = "offer")]
        Offer,

        [XmlEnum(Name = "notification")]
        Notification,
    }
}
