/*
 * Plain data shapes for the modes' settings, metrics and feature availability, with no logic of
 * their own. Most members are nullable, so a payload can carry only the fields it means to change.
 * Types that are used only inside another type (BlockedDomain and the per-feature setting classes)
 * do not derive from Serialization<T>, while VpnClient, which sits in a list, does. Each metrics
 * class has one long? member for a feature of the matching settings class.
 */
using System.Collections.Generic;
using Evritra.VantageService.Utilities.SerializeUtil;
using BrivoRix.Common;

namespace BrivoRix.PayloadTypes
{
    /// <summary>
    /// Settings ("&lt;Mode&gt;.Settings") and metrics ("&lt;Mode&gt;.Metrics", start ticks of each feature)
    /// of the modes; a null field in Set-Config leaves that setting unchanged.
    /// </summary>
    public class FocusModeSettings : Serialization<FocusModeSettings>
    {
        public int? Timer { get; set; }
        public bool? BlockEnabled { get; set; }
        /// <summary>
        /// Each entry is a BlockedDomain whose members are nullable too, so one entry can carry an
        /// Id with only Enable or Deleted set.
        /// </summary>
        public List<BlockedDomain> Domains { get; set; }
    }

    public class BlockedDomain
    {
        public int? Id { get; set; }
        public string Url { get; set; }
        public bool? Enable { get; set; }
        /// <summary>
        /// Deleted is a flag on the entry, distinct from leaving the entry out of the list, and
        /// null here is distinct from false.
        /// </summary>
        public bool? Deleted { get; set; }
    }

    public class FocusModeMetrics : Serialization<FocusModeMetrics>
    {
        public long? DistractingDomains { get; set; }
    }

    public class MeetingModeSettings : Serialization<MeetingModeSettings>
    {
        public bool? AutoFraming { get; set; }
        public bool? BackgroundBlur { get; set; }
        public bool? LowLightEnhancer { get; set; }
        public bool? VirtualPresenter { get; set; }
        public bool? AutoEnable { get; set; }
        public bool? Preview { get; set; }
        public VantageType? PreviewClient { get; set; }
    }

    /// <summary>
    /// Named MeetModeMetrics, not MeetingModeMetrics; its four members match the first four flags
    /// of MeetingModeSettings, each a long? in place of a bool?.
    /// </summary>
    public class MeetModeMetrics : Serialization<MeetModeMetrics>
    {
        public long? AutoFraming { get; set; }
        public long? BackgroundBlur { get; set; }
        public long? LowLightEnhancer { get; set; }
        public long? VirtualPresenter { get; set; }
    }

    /// <summary>
    /// Unlike the settings classes, both flags are plain bool, so a member the payload leaves out
    /// reads as false; the property is spelled Autoframing here but AutoFraming in
    /// MeetingModeSettings.
    /// </summary>
    public class MeetingModeAvailable : Serialization<MeetingModeAvailable>
    {
        public bool BackgroundBlur { get; set; }
        public bool Autoframing { get; set; }
    }

    /// <summary>
    /// DeletedVpnList holds plain strings rather than VpnClient entries, while VpnClients holds
    /// full entries.
    /// </summary>
    public class ShieldModeSettings : Serialization<ShieldModeSettings>
    {
        public List<VpnClient> VpnClients { get; set; }
        public PrivacyAlertSetting PrivacyAlert { get; set; }
        public PrivacyGuardSetting PrivacyGuard { get; set; }
        public bool? AutoPromptVPN { get; set; }
        public bool? PromptForPublicNetwork { get; set; }
        public List<string> DeletedVpnList { get; set; }
    }

    public class PrivacyAlertSetting
    {
        public bool? Value { get; set; }
        public bool? AllowOnBattery { get; set; }
        public Alert? AlertDuration { get; set; }
        public Notification? NotificationTiming { get; set; }
    }

    public class PrivacyGuardSetting
    {
        public bool? Value { get; set; }
        public bool? AllowOnBattery { get; set; }
    }

    /// <summary>
    /// VPNType is declared without ?, unlike Rank and IsDefault.
    /// </summary>
    public class VpnClient : Serialization<VpnClient>
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public Vpntype VPNType { get; set; }
        public int? Rank { get; set; }
        public bool? IsDefault { get; set; }
    }

    /// <summary>
    /// Metric counterparts of PrivacyAlert, PrivacyGuard and AutoPromptVPN in ShieldModeSettings;
    /// the VPN client list and PromptForPublicNetwork have no metric.
    /// </summary>
    public class ShieldModeMetrics : Serialization<ShieldModeMetrics>
    {
        public long? PrivacyAlert { get; set; }
        public long? PrivacyGuard { get; set; }
        public long? AutoPromptVPN { get; set; }
    }

    public class WellnessModeSettings : Serialization<WellnessModeSettings>
    {
        public EyeCareSettings EyeCare { get; set; }
        public PostureWarningSettings PostureWarning { get; set; }
    }

    public class EyeCareSettings
    {
        public bool? Value { get; set; }
        public bool? AllowOnBattery { get; set; }
    }

    public class PostureWarningSettings
    {
        public bool? Value { get; set; }
        public bool? AllowOnBattery { get; set; }
        /// <summary>
        /// Besides the Value and AllowOnBattery pair it shares with EyeCareSettings and
        /// PrivacyGuardSetting, posture warning carries IsCurrentSet, Distance and Sensitivity; no
        /// range is checked on the two ints here.
        /// </summary>
        public bool? IsCurrentSet { get; set; }
        public int? Distance { get; set; }
        public int? Sensitivity { get; set; }
    }

    public class WellnessModeMetrics : Serialization<WellnessModeMetrics>
    {
        public long? PostureWarning { get; set; }
        public long? EyeCare { get; set; }
    }
}
