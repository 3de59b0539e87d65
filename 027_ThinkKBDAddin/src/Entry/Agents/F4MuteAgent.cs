/*
 * Reads and changes the microphone-mute hotkey mode, which is stored as the MuteMethod value under
 * a current-user registry key, through a lazily created singleton. Initialize checks that the
 * value exists and reads it. It accepts the value when it lies in the MicMuteActionType range from
 * HotKeyDisabled to HotKeyAndLEDEnabled, and then also requires KbdCapabilityAgent to report a
 * supported keyboard ID. UpdateMicMuteType accepts only the two end values, as strings, and passes
 * them to UpdateMicMuteRegistry. That method writes the new value, asks SvcCtrlResetMute to reset
 * using MicMuteName, and writes the earlier value back if the reset fails.
 */
using System;
using Microsoft.Win32;
using Evritra.VantageService.Utilities;

namespace ThinkKBDAddin.Entry.Agents
{
    class F4MuteAgent
    {
        private static volatile F4MuteAgent instance;
        private static readonly object syncRoot = new Object();
        private readonly string MicMuteRegistryNode = @"SOFTWARE\\Evritra\\MicMute";
        private readonly string MuteMethodKey = "MuteMethod";
        private readonly string MicMuteName = "tphkload";

        public bool Initialize(ref int actionType)
        {
            bool bRet = false;

            try
            {
                if (IsRegistryValueAvailable(MicMuteRegistryNode, MuteMethodKey))
                {
                    // GetMicMuteRegistryValues returns true even when the value is missing and
                    // leaves type unchanged. This sentinel is therefore what fails the range test
                    // if the value vanishes between the existence check and the read.
                    actionType = int.MaxValue;
                    if (GetMicMuteRegistryValues(MicMuteRegistryNode, ref actionType))
                    {
                        LogUtil.Logger.Info($"GetMicMuteRegistryValues: {actionType}");
                        // Both ends are inclusive, so every enum value from HotKeyDisabled to
                        // HotKeyAndLEDEnabled passes, not only the two that UpdateMicMuteType
                        // writes.
                        if (actionType >= Convert.ToInt32(MicMuteActionType.HotKeyDisabled) && actionType <= Convert.ToInt32(MicMuteActionType.HotKeyAndLEDEnabled))
                        {
                            bRet = true;
                            // Even a valid registry value gives false when the keyboard ID is not
                            // supported, and actionType still holds the value that was read.
                            KbdCapabilityAgent kbdCapabilityAgent = new KbdCapabilityAgent();
                            if (!kbdCapabilityAgent.IsSupportKeyboardID())
                            {
                                bRet = false;
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetF4MuteKeyStatus - Initialize: " + ex.Message);
                bRet = false;
            }

            return bRet;
        }
        /// <summary>
        /// Opens the key in the default registry view and returns true only when the key exists and
        /// registryKey has a value; any exception, such as denied access, gives false.
        /// </summary>
        private bool IsRegistryValueAvailable(string registryNode, string registryKey)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryNode))
                {
                    if (key != null)
                    {
                        if (key.GetValue(registryKey) != null)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever nothing throws, even if the key or value is absent. In that case
        /// type keeps the caller's value, which is why both callers preset it.
        /// </summary>
        private bool GetMicMuteRegistryValues(string registryNode, ref int type)
        {
            bool bRet = true;

            RegistryKey localKey = null;
            try
            {

                // The 64-bit view of HKEY_CURRENT_USER is opened explicitly rather than the
                // process default.
                localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                LogUtil.Logger.Info($"GetMicMuteRegistryValues - localKey: {localKey}");
                if (localKey != null)
                {
                    localKey = localKey.OpenSubKey(MicMuteRegistryNode);
                    if (localKey != null)
                    {
                        Object currentTypeObject = localKey.GetValue(MuteMethodKey);
                        if (currentTypeObject != null)
                        {
                            // Convert.ToInt32 accepts a stored DWORD or a numeric string; any
                            // other content throws, and the catch turns that into a false result.
                            type = Convert.ToInt32(currentTypeObject);
                            LogUtil.Logger.Info($"GetMicMuteRegistryValues - currentTypeObject: {type}");
                        }
                    }
                }
                if (localKey != null)
                {
                    localKey.Close();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("GetMicMuteRegistryValues : " + ex.Message);
                if (localKey != null)
                {
                    localKey.Close();
                }
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// micMuteValue must exactly match the decimal text of HotKeyDisabled or
        /// HotKeyAndLEDEnabled. Any other string, including another in-range value or one with
        /// spaces, returns false and writes nothing.
        /// </summary>
        public bool UpdateMicMuteType(string micMuteValue)
        {
            LogUtil.Logger.Info("SetF4MuteKeyStatus - micMuteValue: " + micMuteValue);
            bool bRet = true;

            if (micMuteValue == ((int)MicMuteActionType.HotKeyDisabled).ToString() ||
                micMuteValue == ((int)MicMuteActionType.HotKeyAndLEDEnabled).ToString())
            {
                bRet = UpdateMicMuteRegistry(MicMuteRegistryNode, Convert.ToInt32(micMuteValue));
            }
            else
            {
                LogUtil.Logger.Info("SetF4MuteKeyStatus - UpdateMicMuteType: return false");
                return false;
            }

            return bRet;
        }

        public bool UpdateMicMuteRegistry(string registryNode, int micMuteValue)
        {
            bool bRet = false;
            // The current mode is saved so it can be restored. If it cannot be read, the variable
            // stays 0 and 0 is what gets restored.
            int iTempMicMuteValue = 0;
            GetMicMuteRegistryValues(MicMuteRegistryNode, ref iTempMicMuteValue);
            LogUtil.Logger.Info($"SetF4MuteKeyStatus - iTempMicMuteValue: {iTempMicMuteValue}");
            try
            {
                // CreateSubKey opens the key or creates it, so the write also works when the key
                // did not exist yet.
                RegistryKey key = Registry.CurrentUser.CreateSubKey(registryNode);
                if (key != null)
                {
                    key.SetValue(MuteMethodKey, micMuteValue);
                    // The new value only stands if the reset succeeds; otherwise the saved value
                    // is written back, so the stored mode returns to what it was before the call.
                    bRet = SvcCtrlResetMute.ResetMute(MicMuteName);
                    if (!bRet)
                    {
                        key.SetValue(MuteMethodKey, iTempMicMuteValue);
                    }
                    key.Close();
                }
                LogUtil.Logger.Info($"SetF4MuteKeyStatus - SvcCtrlResetMute.ResetMute: {bRet}");
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("SetF4MuteKeyStatus - UpdateMicMuteRegistry - Error: " + ex.Message);
                bRet = false;
            }
            return bRet;
        }

        /// <summary>
        /// Uses the same double-checked locking as the other singletons: the volatile field and the
        /// second null test inside the lock keep it to one instance under races.
        /// </summary>
        public static F4MuteAgent Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new F4MuteAgent();
                        }
                    }
                }
                return instance;
            }
        }
    }
}
