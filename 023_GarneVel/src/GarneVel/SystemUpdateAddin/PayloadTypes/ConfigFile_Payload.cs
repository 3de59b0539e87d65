/*
 * Data contracts for the messages used by the settings fetch. A CalcRequest holds a contract name,
 * a command and a payload that is itself serialized CalcOptions JSON. A CalcResponse carries a
 * CalcResult whose three string fields the settings class parses. DockInfoResponse maps product
 * name, machine type and firmware version to camelCase JSON keys and to XML attributes.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System.Xml.Serialization;

#pragma warning disable 1591 // Ignore "Missing XML Comment" in this file

namespace GarneVel.SystemUpdateAddin.PayloadTypes
{
    [XmlRoot(ElementName = "CalcRequest", Namespace = null)]
    public sealed class CalcRequest : Serialization<CalcRequest>
    {
        [JsonProperty("contract")]
        public string Contract { get; set; }

        [JsonProperty("command")]
        public string Command { get; set; }

        /// <summary>
        /// Holds a JSON string rather than an object, so callers serialize the inner options first.
        /// </summary>
        [JsonProperty("payload")]
        public string Payload { get; set; }
    }

    public class CalcOptions
    {
        [JsonProperty("var")]
        public string Var { get; set; }

        /// <summary>
        /// The value is written under the "var" key, so "HypothesisGroups" serializes to
        /// {"var":"HypothesisGroups"}.
        /// </summary>
        public CalcOptions(string var)
        {
            Var = var;
        }
    }

    [XmlRoot(ElementName = "CalcResponse", Namespace = null)]
    public sealed class CalcResponse : Serialization<CalcResponse>
    {
        [JsonProperty("result")]
        public CalcResult Result { get; set; }
    }

    public sealed class CalcResult
    {
        /// <summary>
        /// All three values stay raw strings here. The flag is disabled only by "false", and the
        /// two lists are comma-separated.
        /// </summary>
        [JsonProperty("SupportSystemUpdate")]
        public string SupportSystemUpdate { get; set; }

        [JsonProperty("SupportSystemUpdatePfnList")]
        public string SupportSystemUpdatePfnList { get; set; }

        [JsonProperty("SupportSystemUpdateProcList")]
        public string SupportSystemUpdateProcList { get; set; }
    }

    public class DockInfoResponse : Serialization<DockInfoResponse>
    {
        [JsonProperty("productName")]
        [XmlAttribute(AttributeName = "ProductName")]
        public string ProductName { get; set; }

        [JsonProperty("machineType")]
        [XmlAttribute(AttributeName = "MachineType")]
        public string MachineType { get; set; }

        [JsonProperty("firmwareVersion")]
        [XmlAttribute(AttributeName = "FirmwareVersion")]
        public string FirmwareVersion { get; set; }

    }
}
