/*
 * Each class here is a fixed single instance for one helper, built through a private constructor
 * that hands the helper's name to the HelperAgent base. Every method forwards a command string
 * equal to its own name to the base class's Call, with its argument when it has one. The typed
 * methods return Call<T>'s result as the named response type, and the void ones return nothing to
 * the caller.
 */
using Evritra.Modern.Contracts.GameCommon;
using Evritra.Modern.Contracts.LedSet;
using Evritra.Modern.Plugins.GamingUtilities;

namespace Evritra.Modern.Plugins.NerveCenterSPlugin
{
    internal class FanAgent : HelperAgent
    {
        /// <summary>
        /// Created when the class is first used; the private constructor makes GetInstance the only
        /// way to reach the agent, and the other agents follow the same pattern.
        /// </summary>
        private static readonly FanAgent Instance = new FanAgent();

        private FanAgent() : base("FanHelper")
        {
        }

        public static FanAgent GetInstance() => Instance;

        public CapabilityResponse GetCapability() => Call<CapabilityResponse>("GetCapability");
    }

    internal class LockerAgent : HelperAgent
    {
        private static readonly LockerAgent Instance = new LockerAgent();

        private LockerAgent() : base("LockerHelper")
        {
        }

        public static LockerAgent GetInstance() => Instance;

        public CapabilityResponse GetCapability() => Call<CapabilityResponse>("GetCapability");

        /// <summary>
        /// The event is passed as its underlying int value, not as the enum.
        /// </summary>
        public void AgentEventHandle(EventType evtype) => Call("AgentEventHandle", (int)evtype);

        public void TriggerChangeEvent() => Call("TriggerChangeEvent");

        public GamingZoneCommonResponse SetLock(int status) => Call<GamingZoneCommonResponse>("SetLock", status);
    }

    internal class OverClockAgent : HelperAgent
    {
        private static readonly OverClockAgent Instance = new OverClockAgent();

        private OverClockAgent() : base("OverClockHelper")
        {
        }

        public static OverClockAgent GetInstance() => Instance;

        public CapabilityResponse GetCapability() => Call<CapabilityResponse>("GetCapability");

        public GamingCommonListResponse GetXtuStatus() => Call<GamingCommonListResponse>("GetXtuStatus");
    }

    internal class LedSettingsAgent : HelperAgent
    {
        private static readonly LedSettingsAgent Instance = new LedSettingsAgent();

        private LedSettingsAgent() : base("LedSettingsHelper")
        {
        }

        public static LedSettingsAgent GetInstance() => Instance;

        /// <summary>
        /// Returns LedCapabiltyResponse, unlike the other agents' GetCapability methods, which
        /// return CapabilityResponse.
        /// </summary>
        public LedCapabiltyResponse GetCapability() => Call<LedCapabiltyResponse>("GetCapability");

        public void SetLedFrequency() => Call("SetLedFrequency");

        /// <summary>
        /// Request objects are handed to Call as they are; this agent builds no request itself.
        /// </summary>
        public GamingZoneCommonResponse SetLedBrightnessStatus(LedBrightnessRequestCS request) => Call<GamingZoneCommonResponse>("SetLedBrightnessStatus", request);

        public GamingZoneCommonResponse SetLedProfileID(LedSetProfileIDRequestCS request) => Call<GamingZoneCommonResponse>("SetLedProfileID", request);

        public void TriggerLEDProfileChangeEvent() => Call("TriggerLEDProfileChangeEvent");

        public LedInformationResponseCS ReadLedProfileByID(LedReadProfileRequestCS request) => Call<LedInformationResponseCS>("ReadLedProfileByID", request);
    }

    internal class NetworkSettingsAgent : HelperAgent
    {
        private static readonly NetworkSettingsAgent Instance = new NetworkSettingsAgent();

        private NetworkSettingsAgent() : base("NetworkSettingsHelper")
        {
        }

        public static NetworkSettingsAgent GetInstance() => Instance;

        public CapabilityResponse GetCapability() => Call<CapabilityResponse>("GetCapability");

        public GamingCommonListResponse GetDriverStatus() => Call<GamingCommonListResponse>("GetDriverStatus");

        public void InitDriver() => Call("InitDriver");
    }

    internal class OverDriveAgent : HelperAgent
    {
        private static readonly OverDriveAgent Instance = new OverDriveAgent();

        private OverDriveAgent() : base("OverDriveHelper")
        {
        }

        public static OverDriveAgent GetInstance() => Instance;

        /// <summary>
        /// The one command here returns a CapabilityResponse even though its name is not
        /// GetCapability.
        /// </summary>
        public CapabilityResponse IsSupportOverDrive() => Call<CapabilityResponse>("IsSupportOverDrive");
    }
}
