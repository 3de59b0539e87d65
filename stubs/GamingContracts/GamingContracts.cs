// Stand-in for the gaming contract library (Evritra.Modern.Contracts.GameCommon, .GameDetect, .GSync,
// .Gaming.Enums, .LedSet and the namespaces the gaming plug-in imports): the request and response
// types the gaming plug-in exchanges with the app as XML, the capability bits, the contract, command
// and data-type names, and the registry places where the gaming helpers publish their events.
using System.Collections.Generic;

namespace Evritra.Modern.Contracts.GameCommon
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();
        public string ContractVersion => "1.0.0";
        public string ContractName => "Gaming.GameCommon";
        public string GetAllSystemCapability => "Get-AllSystemCapability";
        public string InstallApp => "Install-App";
        public string UninstallApp => "Uninstall-App";
        public string DataTypeCapabilityResponse => "CapabilityResponse";
        public string DataTypeGamingZoneCommonResponse => "GamingZoneCommonResponse";
    }

    /// <summary>Feature flags of a gaming system; keyed features go in capabilityList.</summary>
    [System.Flags]
    public enum CapabilityType
    {
        None = 0,
        LedSetMask = 1,
        NetworkSettingsFbnet = 2,
        LedSwitchButtonFeature = 4,
        GameSwitchButtonFeature = 8,
        GSyncTechFeatureMask = 16,
        TouchpadLockCapability = 32,
        WinKeyLockCapability = 64
    }

    public class Capability
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CapabilityResponse
    {
        public List<Capability> capabilityList { get; set; } = new List<Capability>();
        public CapabilityType Capabilities { get; set; }
    }

    public class GamingZoneCommonResponse
    {
        public string Didsuccess { get; set; }
    }

    public class GamingCommonItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class GamingCommonListResponse
    {
        public List<GamingCommonItem> GamingCommonListItem { get; set; } = new List<GamingCommonItem>();
    }
}

namespace Evritra.Modern.Contracts.GameDetect
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();
        public string ContractVersion => "1.0.0";
        public string ContractName => "Gaming.GameDetect";
        public string GetCapability => "Get-Capability";
        public string GetRunningGamelist => "Get-RunningGamelist";
        public string SetGameDetectState => "Set-GameDetectState";
        public string DataTypeGetRunningGamelistResponse => "GetRunningGamelistResponse";
    }

    public class SetGameDetectStateRequest
    {
        public bool benablemonitor { get; set; }
        public int monitorflag { get; set; }
    }

    public class GetRunningGamelistResponse
    {
    }

    /// <summary>Where the game-detect helper writes whether a game runs (DWORD, 0 = none).</summary>
    public static class GameDetectRegString
    {
        public const string RegGameEventPath = @"SOFTWARE\Evritra\ImController\PluginData\GamingPlugin\Event\GameDetectPlugin\GameEvent";
        public const string RegGameEventValue = "GameEvent";
    }
}

namespace Evritra.Modern.Contracts.GSync
{
    public class ContractConstants
    {
        public static ContractConstants Get { get; } = new ContractConstants();
        public string ContractVersion => "1.0.0";
        public string ContractName => "Gaming.GSync";
        public string GetGSyncStatus => "Get-GSyncStatus";
        public string SetGSyncStatus => "Set-GSyncStatus";
        public string GetIGPUModeStatus => "Get-IGPUModeStatus";
        public string SetIGPUModeStatus => "Set-IGPUModeStatus";
        public string NotifyDGPUStatus => "Notify-DGPUStatus";
        public string DataTypeGSyncResponse => "GSyncResponse";
        public string DataTypeDGPUEvent => "DGPUEvent";
    }

    public class GSyncStatus
    {
        public GSyncStatusSetting GSyncStatusSetting { get; set; }
    }

    public class GSyncStatusSetting
    {
        public string Status { get; set; }
    }
}

namespace Evritra.Modern.Contracts.Gaming.Enums
{
    using Evritra.Modern.Contracts.GameCommon;

    /// <summary>The capability bits the controls test in a CapabilityResponse; IsSupportGSync is the bit GSync's agent sets.</summary>
    public static class Capabilities
    {
        public const CapabilityType IsSupportGSync = CapabilityType.GSyncTechFeatureMask;
        public const CapabilityType TouchpadLockCapability = CapabilityType.TouchpadLockCapability;
        public const CapabilityType WinKeyLockCapability = CapabilityType.WinKeyLockCapability;
    }
}

namespace Evritra.Modern.Contracts.LedSet
{
    public class LedStatusItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class LedCapabiltyResponse
    {
        public List<LedStatusItem> StatusList { get; set; } = new List<LedStatusItem>();
    }

    public class LedBrightnessRequestCS
    {
        public int nbrightness { get; set; }
    }

    public class LedSetProfileIDRequestCS
    {
        public int profileid { get; set; }
        public bool iseditmode { get; set; }
    }

    public class LedReadProfileRequestCS
    {
        public int profileid { get; set; }
    }

    public class LedInformationCS
    {
        public string type { get; set; }
    }

    public class LedInformationResponseCS
    {
        public List<LedInformationCS> StatusList { get; set; } = new List<LedInformationCS>();
    }

    /// <summary>Where the lighting helper keeps the current profile id (DWORD).</summary>
    public static class LedRegString
    {
        public const string RegLedProfileChangePath = @"SOFTWARE\Evritra\ImController\PluginData\GamingPlugin\Data\LedSettingsPlugin\Profile";
        public const string RegLedProfileChangeValue = "LedProfileID";
    }
}

// Namespaces the gaming plug-in imports with no member used: a namespace exists for a referencing
// project only through a public type in it, so each holds one empty marker class.
namespace Evritra.Modern.Contracts.Fan
{
    public static class FanNamespace
    {
    }
}

namespace Evritra.Modern.Contracts.Broker
{
    public static class BrokerNamespace
    {
    }
}

namespace Evritra.Modern.Contracts.SystemEvent.EventClient
{
    public static class EventClientNamespace
    {
    }
}

namespace Evritra.Modern.CoreTypes.Events.EnergyStar
{
    public static class EnergyStarNamespace
    {
    }
}

namespace Evritra.Modern.Utilities.Services.PseudoNetworking
{
    public static class PseudoNetworkingNamespace
    {
    }
}
