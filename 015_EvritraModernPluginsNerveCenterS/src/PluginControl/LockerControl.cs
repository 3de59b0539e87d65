/*
 * Controls the touchpad and Windows-key lock through the shared LockerAgent and reports whether
 * automatic key lock is enabled. Support requires both lock capabilities. On supported machines,
 * the constructor attaches two WMI registry monitors whose callbacks re-enter HandleEvent, then
 * calls setStatus with Close. That sends SetLock(0) at startup if the version check passes.
 * setStatus applies Open only when the auto-enable value in the current user hive is 1, while
 * Close is never held back by that value.
 */
using Evritra.Modern.Contracts.Gaming.Enums;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Plugins.NerveCenterSPlugin;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;
using System;
using System.Management;
namespace Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl
{
    class LockerControl : BaseControl
    {
        public LockerControl(bool gameModeSupport)
            : base(getSupport(), gameModeSupport)
        {
            RegistryHelper rh = RegistryHelper.GetInstance();
           
            if (isSupport())
            {
                RegisterLockerKeyStatusEven();
                setStatus(OP_TYPE.Close);
            }
            Logger.Log(Logger.LogSeverity.Info, "{0} bsupport={1} gameModeSupport={2}", getName(), isSupport(), getGameModeSupport());
        }
        public static bool getSupport()
        {
            try
            {
                var isSupport = LockerAgent.GetInstance().GetCapability();
                // Both bits must be present; a machine with only one of the two lock capabilities
                // is reported as unsupported.
                if((isSupport.Capabilities & (Capabilities.TouchpadLockCapability | Capabilities.WinKeyLockCapability)) == (Capabilities.TouchpadLockCapability | Capabilities.WinKeyLockCapability))
                {
                    
                    return true;
                }
                
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
            return false;

        }
        public override string getName()
        {
            return "LockerControl";
        }
        public override OP_TYPE getStatus()
        {
            return OP_TYPE.None;
        }
        public override bool HandleEvent(EventType evtype)
        {
            // There is no support check here, so events are forwarded even when the capability
            // test failed.
            Logger.Log(Logger.LogSeverity.Info, getName() + " HandleEvent evtype={0}", evtype);
            switch (evtype)
            {
                case EventType.MouseChange:
                    LockerAgent.GetInstance().AgentEventHandle(EventType.MouseChange);
                    break;
                case EventType.LockerTouchpadStatusChange:
                    LockerAgent.GetInstance().AgentEventHandle(EventType.LockerTouchpadStatusChange);
                    // Status changes go to the agent first and are then raised as a change event.
                    LockerAgent.GetInstance().TriggerChangeEvent();
                    break;
                case EventType.LockerWinKeyStatusChange:
                    LockerAgent.GetInstance().AgentEventHandle(EventType.LockerWinKeyStatusChange);
                    LockerAgent.GetInstance().TriggerChangeEvent();
                    break;
                case EventType.SystemResume:
                    LockerAgent.GetInstance().AgentEventHandle(EventType.SystemResume);
                    break;
                case EventType.VangtageUninstall:
                    // On this uninstall event the lock is set to 0 and the auto-enable value to 0,
                    // so GetLockOpenStatus then reports off.
                    LockerAgent.GetInstance().SetLock(0);
                    RegistryHelper.GetInstance().SetRegistryData(Registry.CurrentUser, "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Data\\AutoEnableSettings\\AutoEnableKeyLock", "AutoEnableKeyLock", 0);
                    break;
                default:
                    break;
            }
            return true;
        }
        public static string GetLockOpenStatus()
        {
            int status = 0;
            RegistryHelper.GetInstance().GetRegistryInt(Registry.CurrentUser, "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Data\\AutoEnableSettings\\AutoEnableKeyLock", "AutoEnableKeyLock", out status);
            // Only an exact 1 counts as on; 0 or any other number gives off.
            if (1 == status)
                return "on";
            else
                return "off";
        }
        public override bool setStatus(OP_TYPE optype)
        {
            try
            {
               
                RegistryHelper rh = RegistryHelper.GetInstance();
                // If the version check fails, nothing is sent to the agent and false is returned.
                if (!VersionCheck.GetInstance().CheckVantage())
                {
                    return false;
                }
                int status = 0;
                rh.GetRegistryInt(Registry.CurrentUser, "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Data\\AutoEnableSettings\\AutoEnableKeyLock", "AutoEnableKeyLock", out status);
                // Close is always applied, and Open only when auto-enable is 1. For example,
                // auto-enable 0 with Open returns true without calling the agent, and auto-enable
                // 1 with Open sends SetLock(1). Any non-Open request that passes this check sends
                // 0.
                if (1 == status || OP_TYPE.Close == optype)
                {
                    int setvalue = (OP_TYPE.Open == optype) ? 1 : 0;
                    LockerAgent client = LockerAgent.GetInstance();
                    Logger.Log(Logger.LogSeverity.Info, getName() + " setStatus: " + (setvalue == 1 ? "Open" : "Close"));
                    // Success requires the agent's Didsuccess text to equal "Success" exactly; any
                    // other reply returns false.
                    return (client.SetLock(setvalue).Didsuccess == "Success") ? true : false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
            return false;
        }
        public override void GetDataCollectionString(ref System.Collections.Generic.List<string> statusList)
        {
            if (isSupport())
            {
                statusList.Add(string.Format("\"name\":\"TouchpadLock\", \"value\":\"{0}\"", GetLockOpenStatus()));
            }
        }
        /// <summary>
        /// Called when the watched TouchpadStatus value changes. The value is read only for logging
        /// before the event is routed through HandleEvent.
        /// </summary>
        private void TouchpadStatusEventHandler(object sendder, EventArrivedEventArgs e)
        {
            RegistryKey configKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Event\\KeyLockerPlugin\\TouchpadStatusEvent");
            if (configKey != null)
            {
                object valuedata = configKey.GetValue("TouchpadStatus");
                Logger.Log(Logger.LogSeverity.Info, "Touchpad status RegisterChange, Vaule: " + valuedata);
                HandleEvent(EventType.LockerTouchpadStatusChange);
                configKey.Close();
            }
        }
        /// <summary>
        /// Same pattern for the WinKeyStatus value, routed as LockerWinKeyStatusChange.
        /// </summary>
        private void WinkeyStatusEventHandler(object sendder, EventArrivedEventArgs e)
        {
            RegistryKey configKey = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Event\\KeyLockerPlugin\\WinKeyStatusEvent");
            if (configKey != null)
            {
                object valuedata = configKey.GetValue("WinKeyStatus");
                Logger.Log(Logger.LogSeverity.Info, "Winkey status RegisterChange, Vaule: " + valuedata);
                HandleEvent(EventType.LockerWinKeyStatusChange);
                configKey.Close();
            }
        }
        private void RegisterLockerKeyStatusEven()
        {
            // Backslashes are doubled for the monitor's escaped WMI path form. Each watched value
            // gets its own monitor and handler.
            string keyPath = "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Event\\KeyLockerPlugin\\WinKeyStatusEvent".Replace("\\", "\\\\");
            RegistryMonitorHelper regMonitor = new RegistryMonitorHelper();
            regMonitor.SetRegValueMonitor("HKEY_LOCAL_MACHINE", keyPath, "WinKeyStatus", new EventArrivedEventHandler(WinkeyStatusEventHandler));
            keyPath = "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Event\\KeyLockerPlugin\\TouchpadStatusEvent".Replace("\\", "\\\\");
            RegistryMonitorHelper regMonitor1 = new RegistryMonitorHelper();
            regMonitor1.SetRegValueMonitor("HKEY_LOCAL_MACHINE", keyPath, "TouchpadStatus", new EventArrivedEventHandler(TouchpadStatusEventHandler));
        }
    }
}
