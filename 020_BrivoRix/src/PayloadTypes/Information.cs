using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;

namespace BrivoRix.PayloadTypes
{
    /// <summary>
    /// store_Aware.json: the Aware resource and package files beside the add-in.
    /// </summary>
    public class AwareInformation : Serialization<AwareInformation>
    {
        public string ResourcePath { get; set; }
        public string ResourceHash { get; set; }
        public Aware AwarePackage { get; set; }
        public int StartToUse { get; set; }
    }

    public class Aware
    {
        public string Path { get; set; }
        public IEnumerable<string> Files { get; set; }
    }

    /// <summary>
    /// store_LLNet.json: the LLNet files beside the add-in.
    /// </summary>
    public class LLNetInformation : Serialization<LLNetInformation>
    {
        public string Path { get; set; }
        public IEnumerable<string> Files { get; set; }
    }

    /// <summary>
    /// store_BatterySettings.json; BatterySetting goes to the LVF service.
    /// </summary>
    public class EvritraViewBatterySettings : Serialization<EvritraViewBatterySettings>
    {
        public BatterySettings BatterySetting { get; set; }
    }

    public class BatterySettings : Serialization<BatterySettings>
    {
        public bool Global { get; set; }
        public bool VirtualPresenter { get; set; }
        public bool LowLightEnhancer { get; set; }
        public bool PrivacyGuard { get; set; }
        public bool PrivacyAlert { get; set; }
        public bool PostureWarning { get; set; }
        public bool EyeCare { get; set; }
    }
}
