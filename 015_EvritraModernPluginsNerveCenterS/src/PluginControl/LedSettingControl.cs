/*
 * Manages lighting through the shared LedSettingsAgent. It reports support and a device-type tag,
 * reapplies the saved profile and brightness after resume, and forwards profile changes.
 * getSupport runs inside the base constructor call and writes or deletes the lighting
 * applicability tag on a background task. On supported machines, the constructor attaches a WMI
 * registry monitor to the same value that getLedProfileID reads. The monitor's callback re-enters
 * HandleEvent with LedProfileChange, so the agent learns of profile changes made elsewhere.
 */
using Evritra.Modern.Contracts.Gaming.Enums;
using LedSet = Evritra.Modern.Contracts.LedSet;
using Evritra.Modern.Plugins.GamingUtilities;
using Evritra.Modern.Plugins.NerveCenterSPlugin;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;
using System;
using System.Management;
using System.Threading.Tasks;
using System.Linq;
namespace Evritra.Modern.Plugins.NerveCenterSPlugin.PluginControl
{
    class LedSettingControl : BaseControl
    {
        /// <summary>
        /// Stops a second resume from starting another restore while one is still sleeping; it is
        /// cleared on both the normal path and the exception path.
        /// </summary>
        private bool bIsSetting;
        public LedSettingControl(bool gameModeSupport)
            : base(getSupport(), gameModeSupport)
        {
            // The monitor is attached only when supported, so unsupported machines never raise
            // LedProfileChange from here.
            if (isSupport())
            {
                RegisterLedProfileChangeEvent();
            }
            Logger.Log(Logger.LogSeverity.Info, "{0} bsupport={1} gameModeSupport={2}", getName(), isSupport(), getGameModeSupport());
        }
        public static bool getSupport()
        {
            try
            {
                var result = LedSettingsAgent.GetInstance().GetCapability();
                // Count() is the LINQ extension, so a null StatusList throws here and ends in the
                // catch, returning false without touching the tag. An empty list deletes the tag
                // and reports no support.
                if(result.StatusList.Count() == 0)
                {
                    Task.Run(() => {
                        GamingUtilities.RegistryHelper.GetInstance().DeleteRegValue(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\ImController\\Applicability\\Tags", "System.Profile.Gaming.Lighting", true);
                     });
                    return false;
                }
                else
                {
                    string deviceTag = "false";
                    if(result.StatusList != null && result.StatusList.Count() > 0)
                    {
                        string ledLayoutVal = "0";
                        bool MemoryPanelType = false;
                        // The last ledlayoutversion entry wins, and MemoryPanelType counts only
                        // when its value is non-empty.
                        foreach (var item in result.StatusList)
                        {
                            if (item.Key == "ledlayoutversion")
                            {
                                ledLayoutVal = item.Value;
                            }
                            if (item.Key == "MemoryPanelType" && item.Value != "")
                            {
                                MemoryPanelType = true;
                            }
                        }
                        // Example: layout "3" with a non-empty MemoryPanelType gives
                        // desktop-memory, and layout "3" without it gives desktop-tower. Layout
                        // "2" gives notebook whatever the panel entry says.
                        if (ledLayoutVal == "2")
                        {
                            deviceTag = "notebook";
                        }
                        else if (ledLayoutVal == "1" || ledLayoutVal == "3" || ledLayoutVal == "4" || ledLayoutVal == "5")
                        {
                            deviceTag = "desktop-tower";

                            if (MemoryPanelType)
                            {
                                deviceTag = "desktop-memory";
                            }
                        }
                        // Any other layout, including the default "0" when no entry exists, writes
                        // no tag. The method still returns true because the capability list was
                        // not empty.
                        if (deviceTag != "false")
                        {
                            Task.Run(() => {
                                GamingUtilities.RegistryHelper.GetInstance().SetRegistryData(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Evritra\\ImController\\Applicability\\Tags", "System.Profile.Gaming.Lighting", deviceTag);
                            });
                        }
                    }
                }
              
                return true;

            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
            return false;

        }
        public override string getName()
        {
            return "LedSettingControl";
            
        }

        /// <summary>
        /// After resume: wait five seconds, set the WMI lighting control owner to 1 and set the LED
        /// frequency. Then reapply the stored profile and the stored brightness, with one-second
        /// pauses between steps.
        /// </summary>
        private void RestoreLighting()
        {
            try
            {
                if(!bIsSetting)
                {
                    HardwareInfoFromWMI systeminfo = new HardwareInfoFromWMI();
                    bIsSetting = true;
                    System.Threading.Thread.Sleep(5000);
                    systeminfo.SetLightingControlOwner(1);
                    LedSettingsAgent ledagent = LedSettingsAgent.GetInstance();
                    ledagent.SetLedFrequency();

                    System.Threading.Thread.Sleep(1000);
                    // A missing profile value yields -1, which skips the reapply.
                    int currentId = getLedProfileID();
                    if (-1 != currentId)
                    {
                        setLedProfile(currentId);
                    }

                    System.Threading.Thread.Sleep(1000);
                    Logger.Log(Logger.LogSeverity.Info, "led SystemResume currentId {0}", currentId);
                    int value = 0;
                    // Brightness is sent only if the stored integer can be read from the registry.
                    if (RegistryHelper.GetInstance().GetRegistryInt(Registry.LocalMachine, "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Data\\LedSettingsPlugin\\Brightness", "LedBrightnessLevel", out value))
                    {
                        Logger.Log(Logger.LogSeverity.Info, "led SystemResume brightness {0}", value);
                        LedSet.LedBrightnessRequestCS request = new LedSet.LedBrightnessRequestCS
                        {
                            nbrightness = value
                        };
                        ledagent.SetLedBrightnessStatus(request);
                    }
                    bIsSetting = false;
                }
            }
            catch (Exception ex)
            {
                bIsSetting = false;
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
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
                    // RestoreLighting sleeps for at least seven seconds, so it gets a dedicated
                    // LongRunning thread and HandleEvent returns at once.
                    Task.Factory.StartNew(() =>
                    {
                        RestoreLighting();
                    }, System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    break;
                case EventType.UserLogoff:
                    // At logoff the stored profile is reapplied synchronously on the calling
                    // thread.
                    int id = getLedProfileID();
                    if (-1 != id)
                    {
                        setLedProfile(id);
                    }
                    break;
                case EventType.LedProfileChange:
                    // Reached from the registry monitor callback; the agent raises its own change
                    // event.
                    LedSettingsAgent.GetInstance().TriggerLEDProfileChangeEvent();
                    break;
            }
            return true;
        }
        private bool setLedProfile(int id)
        {
            try
            {
                LedSettingsAgent client = LedSettingsAgent.GetInstance();
                LedSet.LedSetProfileIDRequestCS request = new LedSet.LedSetProfileIDRequestCS
                {
                    profileid = id,
                    iseditmode = false
                };
                client.SetLedProfileID(request);

                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// CreateSubKey opens the key and creates it if it is absent, so a missing key gives a key
        /// with no value and a result of -1.
        /// </summary>
        private int getLedProfileID()
        {
            int result = -1;
            RegistryKey configKey = Registry.LocalMachine.CreateSubKey(LedSet.LedRegString.RegLedProfileChangePath);
            if (configKey != null)
            {
                object valuedata = configKey.GetValue(LedSet.LedRegString.RegLedProfileChangeValue);
                if (valuedata != null)
                {
                    // The unboxing cast accepts only an int, so the stored value must be a DWORD.
                    result = (int)valuedata;
                }
                Logger.Log(Logger.LogSeverity.Info, "LedProfileVaule: " + valuedata);
                configKey.Close();
            }
            return result;
        }
        
        public override bool setStatus(OP_TYPE optype)
        {
            return true;
        }
        /// <summary>
        /// Called when the watched value changes. The value is read only for the log line before
        /// the event is routed through HandleEvent.
        /// </summary>
        private void LedProfileChangeEventHandler(object sender, EventArrivedEventArgs e)
        {
            RegistryKey configKey = Registry.LocalMachine.CreateSubKey(LedSet.LedRegString.RegLedProfileChangePath);
            if (configKey != null)
            {
                object valuedata = configKey.GetValue(LedSet.LedRegString.RegLedProfileChangeValue);
                Logger.Log(Logger.LogSeverity.Info, "Led profile status RegisterChange, Vaule: " + valuedata);
                HandleEvent(EventType.LedProfileChange);
                configKey.Close();
            }
        }

        private void RegisterLedProfileChangeEvent()
        {
            // Backslashes are doubled because the path is handed to the registry monitor in the
            // escaped form that WMI query strings use.
            string keyPath = LedSet.LedRegString.RegLedProfileChangePath.Replace("\\", "\\\\");
            RegistryMonitorHelper regMonitor = new RegistryMonitorHelper();
            regMonitor.SetRegValueMonitor("HKEY_LOCAL_MACHINE", keyPath, LedSet.LedRegString.RegLedProfileChangeValue, new EventArrivedEventHandler(LedProfileChangeEventHandler));
        }
        public override void GetDataCollectionString(ref System.Collections.Generic.List<string> statusList)
        {
            if (isSupport())
            {
                string status = "";
                int profileid = 0;
                GamingUtilities.RegistryHelper.GetInstance().GetRegistryInt(Registry.LocalMachine, "SOFTWARE\\Evritra\\ImController\\PluginData\\GamingPlugin\\Data\\LedSettingsPlugin\\Profile", "LedProfileID", out profileid);
                // Profile 3 is reported as off without asking the agent.
                if (3 == profileid)
                {
                    status = string.Format("\"name\":\"Lighting\", \"value\":\"off\"");
                    statusList.Add(status);
                }
                else if (profileid >= 0 && profileid < 3)
                {
                    LedSet.LedReadProfileRequestCS request = new LedSet.LedReadProfileRequestCS
                    {
                        profileid = profileid
                    };
                    LedSet.LedInformationResponseCS response = LedSettingsAgent.GetInstance().ReadLedProfileByID(request);
                    string value = "";
                    // Each type is wrapped in quotes with no separator, so types A and B give
                    // "A""B" inside the value string.
                    foreach (LedSet.LedInformationCS item in response.StatusList)
                    {
                        value += "\"";
                        value += item.type;
                        value += "\"";
                    }
                    status = string.Format("\"name\":\"Lighting\", \"value\":\"{0}\"", value);
                    statusList.Add(status);
                }
            }
           
        }
    }
}
