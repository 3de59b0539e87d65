/*
 * Message priority levels, which XmlSerializer reads and writes as "high", "medium" and "low".
 */
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    public enum MessagePriority
    {
        [XmlEnum(Name = "high")]
        High,

        [XmlEnum(Name = "medium")]
        Medium,

        [XmlEnum(Name = "low")]
        Low,
    }
}
