/*
 * Action kinds for a message; XmlEnum maps each member to the lowercase name that XmlSerializer
 * reads and writes.
 */
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    public enum MessageActionType
    {
        [XmlEnum(Name = "webaddress")]
        WebAddress,

        [XmlEnum(Name = "protocol")]
        Protocol,

        [XmlEnum(Name = "installeditem")]
        InstalledItem,

        [XmlEnum(Name = "other")]
        Other,

    }
}
