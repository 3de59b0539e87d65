/*
 * Payload of the feature-status scan. It holds one status object per area (Shield, Meet and
 * Wellness) plus the view and aware errors, and each area and the whole payload carry a HasError
 * flag. Serialization<FeatureStatus> supplies the serialization.
 */
using Evritra.VantageService.Utilities.SerializeUtil;
using BrivoRix.Common;

namespace BrivoRix.PayloadTypes
{
    /// <summary>
    /// Result of the feature-status scan, fired as "Evritra.AdaptiveModes.ErrorEvent".
    /// </summary>
    public class FeatureStatus : Serialization<FeatureStatus>
    {
        public ShieldStatus Shield { get; set; }
        public MeetStatus Meet { get; set; }
        public WellnessStatus Wellness { get; set; }
        public EvritraViewErrorType? EvritraViewError { get; set; }
        public EvritraViewErrorType? AwareError { get; set; }
        public bool HasError { get; set; }
    }

    public class ShieldStatus
    {
        public bool HasError { get; set; }
        /// <summary>
        /// Stored as an int rather than the enum; the default casts AutoPromptVPNOk, the enum's
        /// first member, so the property starts at 0.
        /// </summary>
        public int AutoPromptVPN { get; set; } = (int)AdaptiveModeFeatureErrorType.AutoPromptVPNOk;
        public EvritraViewErrorType? PrivacyAlert { get; set; }
        public EvritraViewErrorType? PrivacyGuard { get; set; }
    }

    public class MeetStatus
    {
        public bool HasError { get; set; }
        /// <summary>
        /// Nullable, so a feature with no error reported can stay null.
        /// </summary>
        public EvritraViewErrorType? VirtualPresenter { get; set; }
        public EvritraViewErrorType? LowLightEnhancer { get; set; }
    }

    public class WellnessStatus
    {
        public bool HasError { get; set; }
        public EvritraViewErrorType? EyeCare { get; set; }
        public EvritraViewErrorType? PostureWarning { get; set; }
    }

    public enum AdaptiveModeFeatureErrorType
    {
        AutoPromptVPNOk,
        AutoPromptVPNNotSupported
    }
}
