/*
 * Reads ITS driver state from HKLM and reports each item as a Setting (a Key/Value string pair),
 * or as a bool for the ultra-performance toast check. Every method opens its own key read-only
 * under the ITS root, mostly reads the "CurrentSetting" DWORD, and closes the key in finally, so
 * there is no shared state and no required call order. Failures never propagate: each method
 * catches everything and returns a fixed fallback, which differs per method ("false",
 * "NoCapability" or "unknown", "10" or "20", "0x0"). getCapablityUltraPerformanceToast also reads
 * HKCU, and it creates its two keys there if they are missing.
 */
using System;
using Microsoft.Win32;


namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Class that reads keys from ITS driver and publishes them to Thinkvantage.
    /// </summary>
    public class GetITSSettings
    {
        #region VariableDefinition

        /// <summary>
        /// Ends with a backslash so a subkey name from the contract constants can be appended
        /// directly. Opened without a suffix, it is the ITS root that holds the Toast, Gen,
        /// WorkStation and InterfaceType values.
        /// </summary>
        private const string ITS_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        /// <summary>
        /// Full path of the PSC subkey, opened alongside the root key when both are needed at once.
        /// </summary>
        private const string ITS_REGISTRY_PATH_PSC = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\PSC";


        #endregion


        /// <summary>
        /// Returns the settings for the toggle state for ITS
        /// </summary>
        /// <returns> Key- Toggle Value- "true"/"false"</returns>
        public PayloadTypes.Setting getToggleStateForCQLorTIO()
        {
            PayloadTypes.Setting regValueForToggle = new PayloadTypes.Setting();
            regValueForToggle.Key = PayloadTypes.SmartSenseContractConstants.Get.szAutomatic;
            regValueForToggle.Value = "false";
            RegistryKey c_iomRegKey = null;
            try
            {
                // CQL is tried first; TIO is consulted only when the CQL subkey does not exist.
                c_iomRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szCQL, false);

                if (c_iomRegKey != null)
                {
                    // A CurrentSetting of 1 gives "True"; any other value, or a missing value read
                    // as 0, gives "False".
                    regValueForToggle.Value = (((int)c_iomRegKey.GetValue("CurrentSetting", 0) == 1) ? true : false).ToString();
                    c_iomRegKey.Close();
                    return regValueForToggle;
                }
                else
                {
                    //Reading From TIO
                    c_iomRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szTIO, false);
                    // If the TIO subkey is also missing, the thrown exception lands in the empty
                    // catch and the default lowercase "false" is returned.
                    if (c_iomRegKey != null)
                    {
                        regValueForToggle.Value = (((int)c_iomRegKey.GetValue("CurrentSetting", 0) == 1) ? true : false).ToString();
                        c_iomRegKey.Close();
                        return regValueForToggle;
                    }
                    else
                        throw new Exception();
                }
            }
            catch { }
            finally
            {
                if (c_iomRegKey != null)
                    c_iomRegKey.Close();
            }
            return regValueForToggle;
        }

        /// <summary>
        /// Returns the settings for the FHP key of ITS.
        /// </summary>
        /// <returns> Key- FHP- Value- "true"/"false"</returns>
        public PayloadTypes.Setting getFHPState()
        {
            // Does not read the registry; FHP is always reported as "False".
            return new PayloadTypes.Setting { Key = PayloadTypes.SmartSenseContractConstants.Get.szFHP, Value = false.ToString() };
        }

        /// <summary>
        /// Returns the settings for the MMC key of ITS. 
        /// </summary>
        /// <returns> Key - MMC - Value - "Perfomance"/"Cool"/"Optimized"</returns>
        public PayloadTypes.Setting getMMCState()
        {

            RegistryKey c_irRegKey = null;
            PayloadTypes.Setting regValueForMMC = new PayloadTypes.Setting();
            regValueForMMC.Key = PayloadTypes.SmartSenseContractConstants.Get.szMMC;
            try
            {
                c_irRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szMMC, false);

                // A missing MMC subkey is reported as "NoCapability". This is distinct from
                // "Error" (an unmapped CurrentSetting, including the default 0 for a missing
                // value) and from "unknown" (an exception such as a non-DWORD value).
                if (c_irRegKey == null)
                {
                    regValueForMMC.Value = "NoCapability";
                    return regValueForMMC;
                }
                else
                {
                    // Maps 1 to Cool, 2 to Optimized and 3 to Performance, using the display
                    // strings from the contract constants.
                    switch ((int)c_irRegKey.GetValue("CurrentSetting", 0))
                    {

                        case 1:
                            regValueForMMC.Value = PayloadTypes.SmartSenseContractConstants.Get.szCool;
                            break;
                        case 2:
                            regValueForMMC.Value = PayloadTypes.SmartSenseContractConstants.Get.szOptimized;
                            break;
                        case 3:
                            regValueForMMC.Value = PayloadTypes.SmartSenseContractConstants.Get.szPerformance;
                            break;
                        default:
                            regValueForMMC.Value = "Error";
                            break;
                    }
                    c_irRegKey.Close();
                }
            }
            catch
            {
                regValueForMMC.Value = "unknown";

            }
            finally
            {
                if (c_irRegKey != null)
                    c_irRegKey.Close();
            }
            return regValueForMMC;
        }

        /// <summary>
        /// Returns the settings for the current PSC state.
        /// </summary>
        /// <returns> Key - PSC - Value - "value of current PSC"</returns>
        public PayloadTypes.Setting getPSCState()
        {
            RegistryKey c_pscRegKey = null;
            PayloadTypes.Setting regValuePSC = new PayloadTypes.Setting();
            regValuePSC.Key = PayloadTypes.SmartSenseContractConstants.Get.szPSC;
            // Value reported when the PSC subkey is missing. The catch below reports "20" instead,
            // so the two fallbacks differ.
            regValuePSC.Value = 10.ToString();
            try
            {
                c_pscRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szPSC, false);
                if (c_pscRegKey == null)
                {
                    return regValuePSC;
                }
                // Passes the raw CurrentSetting number through as decimal text; a missing value
                // reports "0".
                regValuePSC.Value = ((int)c_pscRegKey.GetValue("CurrentSetting", 0)).ToString();
                c_pscRegKey.Close();
            }
            catch { regValuePSC.Value = 20.ToString(); }
            finally
            {
                if (c_pscRegKey != null)
                    c_pscRegKey.Close();
            }
            return regValuePSC;
        }

        /// <summary>
        /// Returns the settings for the toast notifications.
        /// </summary>
        /// <returns> Key - Toast - Value - "true"/"false"</returns>
        public PayloadTypes.Setting getToastState()
        {
            RegistryKey c_toastRegKey = null;
            PayloadTypes.Setting regValueForToast = new PayloadTypes.Setting();
            // Uses a literal key name rather than a contract constant, and reads the Toast value
            // from the ITS root instead of from a subkey.
            regValueForToast.Key = "Toast";
            regValueForToast.Value = false.ToString();
            try
            {
                c_toastRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                if (c_toastRegKey == null)
                {
                    return regValueForToast;
                }


                // Only 3 gives "True". getCapablityUltraPerformanceToast instead requires this
                // same value to be 2.
                regValueForToast.Value = ((((int)c_toastRegKey.GetValue("Toast", 0)) == 3) ? true : false).ToString();
            }
            catch
            {
            }
            finally
            {
                if (c_toastRegKey != null)
                    c_toastRegKey.Close();
            }
            return regValueForToast;
        }


        /// <summary>
        /// Returns the settings for the AMT value of ITS.
        /// </summary>
        /// <returns> Key - AMT - Value- "true"/"false"</returns>
        public PayloadTypes.Setting getAMTValue()
        {
            RegistryKey c_amtRegKey = null;
            PayloadTypes.Setting regValueForAMT = new PayloadTypes.Setting();
            regValueForAMT.Key = PayloadTypes.SmartSenseContractConstants.Get.szAMT;
            regValueForAMT.Value = false.ToString();
            try
            {
                c_amtRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szAMT, false);
                if (c_amtRegKey == null)
                {
                    return regValueForAMT;
                }

                // Only a CurrentSetting of 2 gives "True"; 1, 0 or a missing value give "False".
                regValueForAMT.Value = (((int)c_amtRegKey.GetValue("CurrentSetting", 0)) == 2).ToString();

            }
            catch
            {

            }
            finally
            {
                if (c_amtRegKey != null)
                    c_amtRegKey.Close();
            }
            return regValueForAMT;
        }

        /// <summary>
        /// Returns the capability of UltraPerformace toast notification.
        /// </summary>
        /// <returns> True or False</returns>
        public bool getCapablityUltraPerformanceToast()
        {
            bool returnValue = false;
            RegistryKey hklm_regKey = null;
            RegistryKey hklm_regKeyPSC = null;
            RegistryKey hkcu_regKeyAddinData = null;
            RegistryKey hkcu_regKeySmartSensePlugin = null;
            try
            {
                // CreateSubKey opens the HKCU key, or creates it when absent, so on a first run
                // the per-user values below read as their defaults.
                hkcu_regKeyAddinData = Registry.CurrentUser.CreateSubKey(PayloadTypes.SmartSenseContractConstants.Get.registry_path_addin_data); // Create HKCU reg key for Addin data
                if (hkcu_regKeyAddinData is null)
                    return false;

                hkcu_regKeySmartSensePlugin = Registry.CurrentUser.CreateSubKey(PayloadTypes.SmartSenseContractConstants.Get.regPathSmartSensePlugin); // Create HKCU reg key for Addin data
                if (hkcu_regKeySmartSensePlugin is null)
                    return false;

                // Proceeds only when DisableByAddin is nonzero. With the default 0, the method
                // returns false before touching HKLM.
                if ((Int32)hkcu_regKeySmartSensePlugin.GetValue("DisableByAddin", 0) == 0)
                {
                    return false;
                }
                // A DisableUPToast of 1 suppresses the toast regardless of the HKLM state.
                if ((int)hkcu_regKeyAddinData.GetValue("DisableUPToast", 0) == 1)
                {
                    return false;
                }
                hklm_regKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);
                hklm_regKeyPSC = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH_PSC, false);
                if ((hklm_regKey != null) && (hklm_regKeyPSC != null))
                {
                    // All four conditions must hold. For example, Gen 6, Toast 2, WorkStation 2
                    // and PSC CurrentSetting 7 give true, while PSC 6 or Toast 3 gives false. A
                    // missing root or PSC key leaves the result false.
                    returnValue = ((((int)hklm_regKey.GetValue("Gen", 0)) >= 6) && (((int)hklm_regKey.GetValue("Toast", 0)) == 2) && (((int)hklm_regKey.GetValue("WorkStation", 0)) == 2) && (((int)hklm_regKeyPSC.GetValue("CurrentSetting", 0)) >= 7));
                }
            }
            catch {
            }
            finally
            {
                if (hkcu_regKeySmartSensePlugin != null)
                    hkcu_regKeySmartSensePlugin.Close();
                if (hkcu_regKeyAddinData != null)
                    hkcu_regKeyAddinData.Close();
                if (hklm_regKey != null)
                    hklm_regKey.Close();
                if (hklm_regKeyPSC != null)
                    hklm_regKeyPSC.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Reports the ITS InterfaceType DWORD as a hex string under the description-type key.
        /// </summary>
        public PayloadTypes.Setting getITSVantageDescriptionType()
        {
            PayloadTypes.Setting regValueForITS = new PayloadTypes.Setting();
            regValueForITS.Key = PayloadTypes.SmartSenseContractConstants.Get.szITSDescriptionType;
            regValueForITS.Value = "0x0";
            RegistryKey c_itsRegKey = null;
            try
            {
                c_itsRegKey = Registry.LocalMachine.OpenSubKey(ITS_REGISTRY_PATH, false);

                if (c_itsRegKey != null)
                {
                    // Formats InterfaceType as eight upper-case hex digits, so 10 becomes
                    // "0x0000000A". A negative DWORD comes back as a negative int, which makes
                    // Convert.ToUInt32 throw, and the default "0x0" is kept, just as when the key
                    // is missing.
                    regValueForITS.Value = "0x" + Convert.ToUInt32(c_itsRegKey.GetValue("InterfaceType", 0)).ToString("X8");
                }
            }
            catch
            {
            }
            finally
            {
                if (c_itsRegKey != null)
                    c_itsRegKey.Close();
            }
            return regValueForITS;
        }

    }
}
