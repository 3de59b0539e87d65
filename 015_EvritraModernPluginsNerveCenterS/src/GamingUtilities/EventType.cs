namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>The system and plug-in events the control manager routes to the controls.</summary>
    public enum EventType
    {
        SystemResume,
        SystemSuspend,
        SystemShutdown,
        AC,
        DC,
        PowerScheme,
        MouseChange,
        DispalyCardOn,
        DispalyCardOff,
        VangtageInstall,
        VangtageUninstall,
        UserLogon,
        UserLogoff,
        GameEnter,
        GameExit,
        IGPUPlugEvt,
        DGPUPlugEvt,
        LedProfileChange,
        LockerTouchpadStatusChange,
        LockerWinKeyStatusChange
    }
}
