// Stand-in for the plug-in SDK's event parameters (Evritra.Modern.CoreTypes.Events.*) of the session,
// device and app-monitor events: what the plug-in host passes as the event's Parameter, and the
// monitor and trigger names of the app-monitor events.
namespace Evritra.Modern.CoreTypes.Events.WindowMessage
{
    /// <summary>The parameter of a Session event: the session and its WM_WTSSESSION_CHANGE value (WTS_*).</summary>
    public class SessionChangeEventReaction
    {
        public int SessionId { get; set; }
        public int WtsSessionValue { get; set; }
    }

    /// <summary>The parameter of a Device event: the WM_DEVICECHANGE value (DBT_*) and the device interface class.</summary>
    public class DeviceChangeEventReaction
    {
        public int DbtEventValue { get; set; }
        public string DevInterfaceClassGuid { get; set; }
    }
}

namespace Evritra.Modern.CoreTypes.Events.AppMonitor
{
    public class AppMonitorEventConstants
    {
        public static AppMonitorEventConstants Get { get; } = new AppMonitorEventConstants();
        public string AppMonitorEventMonitorName => "AppMonitor";
        public string AppMonitorInstallUninstallTrigger => "InstallUninstall";
        public string AppMonitorEventInstall => "Install";
        public string AppMonitorEventUninstall => "Uninstall";
    }

    /// <summary>The parameter of an app-monitor event: what happened to the app (install or uninstall).</summary>
    public class AppMonitorEventReaction
    {
        public string Event { get; set; }
    }
}
