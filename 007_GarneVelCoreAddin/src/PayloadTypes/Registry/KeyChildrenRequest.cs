/*
 * Payload shapes for registry child lookups. The request and the response share the same form: an
 * array of KeyList entries, each a location with its KeyChild items (kind, name and value). Only
 * the request and response types derive from Serialization; KeyChild and KeyList are plain nested
 * shapes.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public sealed class KeyChild
    {
        /// <summary>
        /// Type is the RegistryKind enum, and Value is always a string regardless of kind.
        /// </summary>
        [JsonProperty("type")]
        public RegistryKind Type { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }

    }

    public sealed class KeyList
    {
        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("keyChildren")]
        public KeyChild[] KeyChildren { get; set; }
    }

    public sealed class KeyChildrenResponse : Serialization<KeyChildrenResponse>
    {
        [JsonProperty("keyList")]
        public KeyList[] KeyList { get; set; }
    }

    public sealed class KeyChildrenRequest : Serialization<KeyChildrenRequest>
    {
        [JsonProperty("keyList")]
        public KeyList[] KeyList { get; set; }
    }

}
