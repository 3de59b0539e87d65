/*
 * Names the registry value kinds, each member tagged with a lowercase JsonProperty name.
 */
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.PayloadTypes.Registry
{
    public enum RegistryKind
    {
        [JsonProperty("string")]
        String,
        [JsonProperty("dword")]
        DWord
    }
}
