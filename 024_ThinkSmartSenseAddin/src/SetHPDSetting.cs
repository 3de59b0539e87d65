/*
 * Public setters for HPD options. Each method creates an IntelligentSensingPipe, converts its
 * string argument to the integer the service expects, sends one command and returns the service's
 * reply code. Exceptions thrown while converting the argument become -1, whereas a failed pipe
 * call comes back as 0 from CallPipe. Boolean arguments are encoded in one of three ways depending
 * on the command: passed through as text (only an exact "True" gives 1), mapped to 2/1, or mapped
 * to 1/0. SetElipticHPDSetting writes HKLM registry values directly instead of using the pipe.
 */
using Microsoft.Win32;
using System;
using System.IO.Pipes;
using System.Security.Principal;

namespace ThinkSmartSenseAddin
{
    public class SetHPDSetting
    {

        #region API Start
        public int SetApproachSetting(string param)
        {
            try
            {
                // Enable/Disable Approach
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // The raw string goes to ChangeSetting(string), which is case-sensitive, unlike
                // the Convert.ToBoolean setters below; here "true" disables.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_APPROACH, param);
            }
            catch
            {
                return -1;
            }
        }
        public int SetApproachDistanceSetting(string param)
        {
            try
            {
                // Set Approach Distance
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // uint.Parse throws on negative or non-numeric text, which becomes -1 without
                // contacting the service.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_SET_APPROACH_DISTANCE, uint.Parse(param));
            }
            catch 
            {
                return -1;
            }
        }
        public int SetPresentLeaveSetting(string param)
        {
            try
            {
                // Enable/Disable PresentLeave
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Same case-sensitive string path as SetApproachSetting.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_PRESENTLEAVE, param);
            }
            catch 
            {
                return -1;
            }
        }
        public int SetLeaveWaitSetting(string param)
        {
            try
            {
                // Set LeaveWait
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_SET_LEAVE_WAIT, uint.Parse(param));
            }
            catch 
            {
                return -1;
            }
        }
        public int SetAutoAdjustDistanceSetting(string param_string)
        {
            try
            {
                // Set adaptive dimming setting
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Convert.ToBoolean accepts "true" or "false" in any case and treats null as
                // false; any other text throws and gives -1. True is sent as 2 and false as 1, not
                // 0.
                int param = Convert.ToBoolean(param_string) ? 2 : 1;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_AUTOADJUST, param);
            }
            catch 
            {
                return -1;
            }
        }

        public int SetVideoPauseSetting(string param_string)
        {
            try
            {
                int param = 0;
                // Set video pause setting
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Uses the same 2/1 encoding that getVideoSetting reads back, where 2 is Pause and
                // 1 is NoAction.
                param = Convert.ToBoolean(param_string) ? 2 : 0x01;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_VIDEOSTOP, param);
            }
            catch
            {
                return -1;
            }
        }


        public int SendHPDResetCommandToSSSvc()
        {
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Always sends the value 1; the command ID alone carries the meaning.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_HPD_RESET_COMMAND, 1);
            }
            catch 
            {
                return -1;
            }
        }




        /// <summary>
        /// Set Cloud-Source setting
        /// </summary>
        /// <param name="param">true: HPD will fetch the global settings from the cloud. Otherwise, HPD will use the local settings</param>
        /// <returns>API status</returns>
        public int SetHPDGlobalSetting(string param)
        {
            int r;
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // True sends 3 and false sends 2 on the same command.
                if (Convert.ToBoolean(param))
                {
                    r = pipe.ChangeSetting(pipe.EVRITRA_SETTING_HPD_SET_GLOBAL, 3);
                }
                else
                {
                    r = pipe.ChangeSetting(pipe.EVRITRA_SETTING_HPD_SET_GLOBAL, 2);
                }

            }
            catch
            {
                return -1;
            }
            return r;
        }
        /// <summary>
        /// Set CameraDetectAssist setting
        /// </summary>
        /// <param name="param_string">True:Enable CameraDetectAssist, False:Disable CameraDetectAssist</param>
        /// <returns>API status</returns>
        public int SetCameraDetectAssistSetting(string param_string)
        {

            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // True sends 2 and false sends 1; getCameraDetectAssistSetting reports "True" only
                // for a stored 2.
                param = Convert.ToBoolean(param_string) ? 2 : 01;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_CAMERADETECT, param);
            }
            catch 
            {
                return -1;
            }
        }


        /// <summary>
        /// Set HPD LeaveSensingDistance
        /// </summary>
        /// <param name="param">Set HPD LeaveSensingDistance</param>
        /// <returns>API status</returns>
        public int SetHPDLeaveDistanceSetting(string param)
        {
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Parsed as a uint, so "-5" or an empty string yields -1.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_SET_LEAVE_DISTANCE, uint.Parse(param));
            }
            catch
            {
                return -1;
            }

        }

        /// <summary>
        /// API to set HPD CameraAssistSetting
        /// </summary>
        public int SetHPDCameraAssistSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // True sends 2 and false sends 1, as in the other assist-style setters.
                param = Convert.ToBoolean(param_string) ? 2 : 01;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_CAMERAASSIST, param);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to Override OS timer setting
        /// </summary>
        /// <param name="param_string">Param_strings</param>
        public int SetHPDOverrideOSTimerSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 2 : 01;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_OVERRIDEOSTIMER, param);
            }
            catch   
            {
                return -1;
            }
        }

        /// <summary>
        /// API to set HPD Leave Switch
        /// </summary>
        /// <param name="param_string">paramstring</param>
        public int SetHPDLeaveEnableSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Unlike the 2/1 setters above, this setter and the remaining boolean ones send 1
                // for true and 0 for false.
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_LEAVE, param);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to set HPD LeaveWait
        /// </summary>
        /// <param name="param">HPD LeaveWait</param>
        public int SetHPDLeaveTimerSetting(string param)
        {
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // The parsed number is sent unchanged, with no unit conversion, unlike
                // ChangeBrowsingTime.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_SET_LEAVE_TIMER, uint.Parse(param));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to set HPD attention tracking function
        /// </summary>
        /// <param name="param_string">0: Disable Attention Tracking; 1: Enable Attention Tracking</param>
        public int SetHPDAttentionTrackingSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING, param);

            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to change HPD  attention tracking timer value
        /// </summary>
        /// <param name="param">Timer value(in seconds)</param>
        public int SetHPDAttentionTrackingTimerSetting(string param)
        {
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Although the command name contains ENABLE, this message carries a numeric timer
                // value rather than an on/off flag.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_TIMER, uint.Parse(param));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to set HPD attention tracking on AC
        /// </summary>
        /// <param name="param_string">0: Disable Attention Tracking on AC; 1: Enable Attention Tracking on AC</param>
        public int SetHPDAttentionTrackingAcSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_AC, param);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// API to change HPD digital dimming timer value
        /// </summary>
        /// <param name="param">Timer value(in seconds)</param>
        public int SetHPDAttentionTrackingDimSetting(string param)
        {
            try
            {
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                // Likewise sends a parsed numeric value unchanged on the DIM command.
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_ATTENTION_TRACKING_DIM, uint.Parse(param));
            }
            catch 
            {
                return -1;
            }
        }

        /// <summary>
        /// API to set HPD face sensing function
        /// </summary>
        /// <param name="param_string">0: Disable face sensing; 1: Enable face sensing</param>
        public int SetHPDFaceSensingSetting(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_FACE_SENSING, param);
            }
            catch 
            {
                return -1;
            }
        }

        /// <summary>
        /// Change Approach with externaldesply setting
        /// </summary>
        /// <param name="param_string">0 = Disabled; 1 = Enabled</param>
        public int SetHPDApproachWithExternalDisplay(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_APPROACH_EXTDISP, param);
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Change Leave with externaldesply setting
        /// </summary>
        /// <param name="param_string">0 = Disabled; 1 = Enabled</param>
        public int SetHPDLeaveWithExternalDisplay(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_LEAVE_EXTDISP, param);
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Change AdaptiveDimming with externaldesply setting
        /// </summary>
        /// <param name="param_string">0 = Disabled; 1 = Enabled</param>
        public int SetHPDAdaptiveDimmingWithExternalDisplay(string param_string)
        {
            try
            {
                int param = 0;
                IntelligentSensingPipe pipe = new IntelligentSensingPipe();
                param = Convert.ToBoolean(param_string) ? 1 : 0;
                return pipe.ChangeSetting(pipe.EVRITRA_SETTING_ENABLE_AD_EXTDISP, param);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Switch on / off ElipticHPD data sharing service for HPD
        /// </summary>
        /// <param name="parameter"></param>
        public int SetElipticHPDSetting(string parameter)
        {
            RegistryKey baseKey = null;
            RegistryKey RegKeyElipticService_OnBattery = null;
            RegistryKey RegKeyElipticService_PluggedIn = null;
            try
            {
                // One value is applied to both power states below, so on-battery and plugged-in
                // are always switched together.
                int onBattery = Convert.ToBoolean(parameter) ? 1 : 0;

                // Opens the 64-bit view of HKLM explicitly rather than the process's default
                // registry view.
                baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                // Opening with write access throws if the process lacks the rights, and that is
                // reported as -1.
                RegKeyElipticService_OnBattery = baseKey.OpenSubKey(PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticService + "\\UserSettings\\OnBattery", true);
                if (RegKeyElipticService_OnBattery != null)
                {
                    RegKeyElipticService_OnBattery.SetValue("Enable", onBattery, RegistryValueKind.DWord);
                }
                else
                {
                    return 1; // Fail to set Registry HKLM\SYSTEM\CurrentControlSet\Services\EllipticMonitoringSvc\UserSettings\OnBattery --> Enable
                }
                // By this point OnBattery has already been written; a missing PluggedIn key
                // returns 2 without undoing that write.
                RegKeyElipticService_PluggedIn = baseKey.OpenSubKey(PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticService + "\\UserSettings\\PluggedIn", true);
                if (RegKeyElipticService_PluggedIn != null)
                {
                    RegKeyElipticService_PluggedIn.SetValue("Enable", onBattery, RegistryValueKind.DWord);
                }
                else
                {
                    return 2; // Fail to set Registry HKLM\SYSTEM\CurrentControlSet\Services\EllipticMonitoringSvc\UserSettings\PluggedIn --> Enable
                }
            }
            catch
            {
                return -1;
            }
            finally
            {
                // The subkeys are closed before the base key they were opened from.
                if (RegKeyElipticService_OnBattery != null) RegKeyElipticService_OnBattery.Close();
                if (RegKeyElipticService_PluggedIn != null) RegKeyElipticService_PluggedIn.Close();
                if (baseKey != null) baseKey.Close();
            }
            // 0 means both values were written.
            return 0;
        }

        #endregion
    }
}
