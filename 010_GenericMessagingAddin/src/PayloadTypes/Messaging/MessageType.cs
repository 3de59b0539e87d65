/*
 * Display surfaces for a message, from live tile and toast to in-app content; XmlEnum fixes each
 * member's lowercase serialized name, such as "criticalalert".
 */
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    public enum MessageType
    {
        [XmlEnum(Name = "livetile")]
        LiveTile,

        [XmlEnum(Name = "toast")]
        Toast,

        [XmlEnum(Name = "criticalalert")]
        CriticalAlert,

        [XmlEnum(Name = "inappmessage")]
        InAppMessage,

        [XmlEnum(Name = "inappadvertisement")]
        InAppAdvertisement

    }
}
