// Stand-in for the plug-in SDK's event types (Evritra.Modern.CoreTypes.Events.*): the monitor and
// trigger names of the events the plug-in host raises, and the event parameters the plug-ins read.
namespace Evritra.Modern.CoreTypes.Events.SystemEvent
{
    public class SystemEventConstants
    {
        public static SystemEventConstants Get { get; } = new SystemEventConstants();
        public string SystemEventMonitorName => "SystemEvent";
        public string UserLoginTriggerName => "UserLogin";
    }
}

namespace Evritra.Modern.CoreTypes.Events.WindowMessage
{
    public class WindowMessageEventConstants
    {
        public static WindowMessageEventConstants Get { get; } = new WindowMessageEventConstants();
        public string WindowMessageEventMonitorName => "WindowMessage";
        public string WindowMessagePowerTriggerName => "Power";
        public string WindowMessageSessionTriggerName => "Session";
        public string WindowMessageDeviceTriggerName => "Device";
    }

    /// <summary>The parameter of a Power event: the WM_POWERBROADCAST value (PBT_*).</summary>
    public class PowerBroadcastEventReaction
    {
        public int PbtValue { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Events.TimeBased
{
    public class TimeBasedEventConstants
    {
        public static TimeBasedEventConstants Get { get; } = new TimeBasedEventConstants();
        public string TimeBasedEventMonitorName => "TimeBased";
        public string TimeBasedEventTriggerName => "TimeBaseChange";
    }
}
