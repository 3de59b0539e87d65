/*
 * Declares the shapes the page sees for human presence detection and power: two classes the page
 * can reach through COM, an enum naming the step at which ForteRpcClient's initialization stopped,
 * and a value struct that carries the presence settings. The classes declare no members of their
 * own. The struct's four string properties carry option lists joined by commas.
 */
using System.Runtime.InteropServices;
using AioSmartSenseHsaRpcClient;

namespace GarneVel.InjectionObject.Components.RpcClients
{
    /// <summary>
    /// With ClassInterfaceType.None and ComVisible, COM generates no class interface, so script
    /// reaches the public members only through late-bound IDispatch.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class HumanPresenceDetectionRpcClient
    {
    }

    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public sealed class PowerClient
    {
    }

    /// <summary>Where ForteRpcClient's initialization stopped.</summary>
    public enum ForteErrorCode
    {
        /// <summary>
        /// Unknown is 0, so it is the default of a ForteErrorCode field that was never assigned;
        /// Success is 1, not 0.
        /// </summary>
        Unknown,
        Success,
        Exception,
        GetEndpointIdFailed,
        InitFailed,
        SetUWPFailed,
        GetLayoutFailed,
        NotSupport,
        InitEndpointFailed
    }

    /// <summary>The human presence settings as the page reads them (option lists joined by commas).</summary>
    public struct HumanPresenceDetectionSettingWrap
    {
        /// <summary>
        /// As a struct, assigning or returning this copies every property, so setting a property on
        /// a copy leaves the original unchanged.
        /// </summary>
        public uint Capability { get; set; }
        public bool ApproachCapable { get; set; }
        public bool ApproachApplicable { get; set; }
        public bool ApproachEnabled { get; set; }
        public ApproachDistanceType ApproachDistance { get; set; }
        public bool ApproachDistanceAutoAdjust { get; set; }
        public bool PresenceLeaveCapable { get; set; }
        public bool PresenceLeaveApplicable { get; set; }
        public bool PresenceLeaveEnabled { get; set; }
        public PresenceLeaveDistanceType PresenceLeaveDistance { get; set; }
        public bool PresenceLeaveDistanceAutoAdjust { get; set; }
        public PresenceLeaveWaitTimeType PresenceLeaveWaitTime { get; set; }
        public PresenceLeaveActionType PresenceLeaveAction { get; set; }
        public bool PrivacyGuardCapable { get; set; }
        public bool PrivacyGuardApplicable { get; set; }
        public bool PrivacyGuardEnabled { get; set; }
        public PrivacyGuardDistanceType PrivacyGuardDistance { get; set; }
        public PrivacyGuardActionType PrivacyGuardAction { get; set; }
        public bool FaceIdRegistered { get; set; }
        public bool HelloFaceSupported { get; set; }
        public string ApproachDistanceOptionsInMm { get; set; }
        public string PresenceLeaveDistanceOptionsInMm { get; set; }
        public string PresenceLeaveWaitTimeOptionsInSec { get; set; }
        public string PrivacyGuardDistanceOptionsInMm { get; set; }
    }
}
