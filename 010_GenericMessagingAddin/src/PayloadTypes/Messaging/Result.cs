/*
 * Outcome serialized two ways: Json.NET's StringEnumConverter writes the member name ("Success"),
 * while XmlSerializer uses the lowercase form ("success").
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Xml.Serialization;

namespace GenericMessagingAddin.PayloadTypes.Messaging
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Result
    {
        [XmlEnum(Name = "success")]
        Success,

        [XmlEnum(Name = "fail")]
        Fail,

        [XmlEnum(Name = "warning")]
        Warning,
    }
}
