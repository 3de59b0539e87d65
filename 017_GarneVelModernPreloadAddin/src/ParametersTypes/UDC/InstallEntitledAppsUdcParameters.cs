/*
 * Install payload that adds l1FruPn and moduleFruPn to deviceId; unlike the nested version fields,
 * these keys are written even when null.
 */
using Newtonsoft.Json;

namespace GarneVel.ModernPreloadAddin.ParametersTypes.UDC
{
    public class InstallEntitledAppsUdcParameters : BaseUdcParameter
    {
        [JsonProperty("l1FruPn")]
        public string L1FruPn { get; set; }

        [JsonProperty("moduleFruPn")]
        public string ModuleFruPn { get; set; }
    }
}
