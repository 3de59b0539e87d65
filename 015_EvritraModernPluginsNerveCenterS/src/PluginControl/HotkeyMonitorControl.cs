/*
 * Starts and stops a separate hotkey monitor process depending on whether the current user has a
 * valid hotkey profile in the registry. The responder launches the process and returns its id,
 * which is kept in processId along with _IsAlreadyRun. A later check can then kill that same
 * process once no valid profile remains. Support is always reported, and the launch check runs on
 * resume and logon.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Plugins.NerveCenterSPlugin;


namespace Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl
{
    class HotkeyMonitorControl : BaseControl
    {
        private HokeyMonitorResponder _hotkeymonitorrequestResponder;
        /// <summary>
        /// Launch state and the id of the launched process. Both are reset to false and 0 after a
        /// kill, which lets the next check launch again.
        /// </summary>
        private bool _IsAlreadyRun;
        private int processId;
        public  HotkeyMonitorControl(bool gameModeSupport)
            : base(getSupport(), gameModeSupport)
        {
            _hotkeymonitorrequestResponder = new HokeyMonitorResponder();
            _IsAlreadyRun = false;
            processId = 0;
        }

        public bool IsHasHotkeyFeature()
        {
            bool ret = false;
            try
            {
                RegistryHelper rh = RegistryHelper.GetInstance();
                string hotkeyPath = "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\HotKey";
                RegistryKey HotkeyKey = null;
                // If the HotKey key is absent, the result stays false.
                if (rh.GetSubKey(Registry.CurrentUser, hotkeyPath, out HotkeyKey))
                {
                    string[] profile = HotkeyKey.GetSubKeyNames();
                   
                    foreach(string name in profile)
                    {
                        string subKeypath = hotkeyPath + "\\" + name;

                        int valid = 0;
                        // A profile counts only when its Valid value is read successfully and
                        // equals 0; the first such profile ends the search.
                        if(rh.GetRegistryInt(Registry.CurrentUser, subKeypath, "Valid", out valid) && 0 == valid)
                        {
                            ret = true;
                            break;
                        }
                    }
                    HotkeyKey.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info,"Failed to IsHasHotkeyFeature.{0}\n",ex.Message);
            }
            return ret;
        }
        public static bool getSupport()
        {
            HardwareInfoFromWMI systeminfo = new HardwareInfoFromWMI();
            // Support is unconditional. The WMI button checks only decide whether the
            // input-control tag is written under the current user hive.
            if (systeminfo.IsSupportLedSwitchButton() || systeminfo.IsSupportGameRecordButton())
            {
                GamingUtilities.RegistryHelper.GetInstance().SetRegistryData(Registry.CurrentUser, "SOFTWARE\\WOW6432Node\\Evritra\\ImController\\Applicability\\Tags", "System.Profile.Gaming.Inputcontrol", "1");
            }
            return true;
        }
        public override string getName()
        {
            return "HotkeyMonitorControl";
        }
        public override OP_TYPE getStatus()
        {
            return OP_TYPE.Close;
        }
        public override bool HandleEvent(EventType evtype)
        {
            if (!isSupport())
            {
                return true;
            }
            switch (evtype)
            {
                case EventType.SystemResume:
                case EventType.UserLogon:
                    // Runs on the calling thread and can block for about 100 seconds while the
                    // launch is retried.
                    LaunchHotKeyIfNotRunning();
                    break;
                case EventType.SystemShutdown:
                    break;
                default:
                    break;
            }
            return true;
        }
        public override bool setStatus(OP_TYPE optype)
        {
            return true;
        }

        public bool LaunchHotKeyIfNotRunning()
        {
            if(IsHasHotkeyFeature())
            {
                if (!_IsAlreadyRun)
                {
                    // Up to 100 attempts, one second apart. If all fail, _IsAlreadyRun stays
                    // false, so the next resume or logon tries again.
                    for (int i = 0;i < 100;i++)
                    {
                        _IsAlreadyRun = _hotkeymonitorrequestResponder.LaunchHotkeyMonitorSyn(out processId);
                        if (_IsAlreadyRun)
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info,"HotKey dll has already run."); 
                }
            }
            else if (0 != processId)
            {
                Logger.Log(Logger.LogSeverity.Info,"HotKey is killed.");
                try
                {
                    Process pro = Process.GetProcessById(processId);
                    pro.Kill();
                }
                catch (Exception ex)
                {
                    // A process that has already exited makes GetProcessById throw. The state
                    // below is still reset, so a later launch is not blocked.
                    Logger.Log(Logger.LogSeverity.Info,"Failed to kill HotKey.{0}\n",ex.Message);
                }
                processId = 0;
                _IsAlreadyRun = false;
            }
            return _IsAlreadyRun;
        }

    }
}
