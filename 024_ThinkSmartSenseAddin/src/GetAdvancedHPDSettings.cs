/*
 * Reads human-presence-detection values from a read-only HKLM key and turns each into a Setting
 * whose Value is a boolean string. Each public method opens the key itself, reads one DWORD and
 * closes the key in finally, so the methods share no state and can be called in any order. When
 * the key is absent, the value is not a DWORD, or anything else throws, the Setting keeps its
 * default lowercase "false". A successful read yields "True" or "False" from bool.ToString, so
 * callers can see either casing.
 */
using Microsoft.Win32;

namespace ThinkSmartSenseAddin
{
    public class GetAdvancedHPDSettings
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; all three getters open it with write access off.
        /// </summary>
        private const string LISS_HPD_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters\HPD";

        // Video stop/pause setting
        public PayloadTypes.Setting getVideoSetting()
        {
            PayloadTypes.Setting objRegValueVideoBehavior = new PayloadTypes.Setting();
            objRegValueVideoBehavior.Key = PayloadTypes.SmartSenseContractConstants.Get.szVideoPause;
            objRegValueVideoBehavior.Value = "false";
            // Declared outside the try so finally can close it whether the open succeeded,
            // returned null or threw.
            RegistryKey hpdRegKey = null;
            try
            {
                hpdRegKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (hpdRegKey != null)
                {
                    // OEMVideo 0x01 NoAction; 0x0002 Pause
                    int tmpVideoBehavior = (int)hpdRegKey.GetValue(PayloadTypes.SmartSenseContractConstants.Get.szVideoPause, 0);
                    // Only 2 (Pause) maps to "True"; 1, a missing value (read as the default 0) or
                    // any other number gives "False".
                    objRegValueVideoBehavior.Value = (tmpVideoBehavior == 2).ToString();
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            finally
            {
                if (hpdRegKey != null)
                {
                    hpdRegKey.Close();
                }
            }
            return objRegValueVideoBehavior;
        }

        // Get CameraDetectAssist capability
        public PayloadTypes.Setting getCameraDetectAssistCapability()
        {
            PayloadTypes.Setting objRegValueCameraDetectAssist = new PayloadTypes.Setting();
            objRegValueCameraDetectAssist.Key = PayloadTypes.SmartSenseContractConstants.Get.szCameraDetectAssistCapability;
            objRegValueCameraDetectAssist.Value = "false";
            RegistryKey hpdRegKey = null;
            try
            {
                hpdRegKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (hpdRegKey != null)
                {
                    // Reads the same registry value as getCameraDetectAssistSetting but reports it
                    // under a different Key, and tests for any positive value rather than for 2: a
                    // stored 1 makes the capability "True" while the setting reads "False".
                    int tmpRetVal = (int)hpdRegKey.GetValue(PayloadTypes.SmartSenseContractConstants.Get.szCameraDetectAssist, 0);
                    objRegValueCameraDetectAssist.Value = (tmpRetVal > 0).ToString();
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            finally
            {
                if (hpdRegKey != null)
                {
                    hpdRegKey.Close();
                }
            }
            return objRegValueCameraDetectAssist;
        }

        // Get CameraDetectAssist setting
        public PayloadTypes.Setting getCameraDetectAssistSetting()
        {
            PayloadTypes.Setting objRegValueCameraDetectAssist = new PayloadTypes.Setting();
            objRegValueCameraDetectAssist.Key = PayloadTypes.SmartSenseContractConstants.Get.szCameraDetectAssist;
            objRegValueCameraDetectAssist.Value = "false";
            RegistryKey hpdRegKey = null;
            try
            {
                hpdRegKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false);
                if (hpdRegKey != null)
                {
                    // OEMCameraAssist 0x01 - None; 0x02 All ScreenOn
                    int tmpCameraDetectAssist = (int)hpdRegKey.GetValue(PayloadTypes.SmartSenseContractConstants.Get.szCameraDetectAssist, 0);
                    // Only 2 (All ScreenOn) gives "True"; 1 (None) and a missing value give
                    // "False".
                    objRegValueCameraDetectAssist.Value = (tmpCameraDetectAssist == 2).ToString();
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            finally
            {
                if (hpdRegKey != null)
                {
                    hpdRegKey.Close();
                }
            }
            return objRegValueCameraDetectAssist;
        }
    }
}
