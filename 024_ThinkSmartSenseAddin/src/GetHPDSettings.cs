using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Reads the presence-sensing settings that SetHPDSetting sends to the sensing service back from
    /// the HPD service key, and the elliptic sensor's capability and setting from its service key.
    /// Each getter returns its Key with a string Value and never throws.
    /// </summary>
    public class GetHPDSettings
    {
        private const string LISS_HPD_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters\HPD";

        /// <summary>
        /// Global is on when the service stores 3 (SetHPDGlobalSetting sends 3/2); Approach,
        /// PresentLeave and Leave are 1/0 switches; the distances and timers are numbers.
        /// </summary>
        public List<PayloadTypes.Setting> getHPDSettings()
        {
            PayloadTypes.SmartSenseContractConstants c = PayloadTypes.SmartSenseContractConstants.Get;
            return new List<PayloadTypes.Setting>
            {
                getHPDSetting(c.szGlobal, v => (v == 3).ToString()),
                getHPDSetting(c.szApproach, v => (v == 1).ToString()),
                getHPDSetting(c.szApproachDistance, v => v.ToString()),
                getHPDSetting(c.szPresentLeave, v => (v == 1).ToString()),
                getHPDSetting(c.szLeaveWait, v => v.ToString()),
                getHPDSetting(c.szLeaveDistance, v => v.ToString()),
                getHPDSetting(c.szLeave, v => (v == 1).ToString()),
                getHPDSetting(c.szLeaveTimer, v => v.ToString()),
                getEllipticCapability(),
                getEllipticSetting()
            };
        }

        /// <summary>
        /// "True" when the elliptic sensor's service has its UserSettings key (64-bit view).
        /// </summary>
        public PayloadTypes.Setting getEllipticCapability()
        {
            PayloadTypes.Setting objEllipticCapability = new PayloadTypes.Setting();
            objEllipticCapability.Key = PayloadTypes.SmartSenseContractConstants.Get.szEllipticHPDSupported;
            objEllipticCapability.Value = false.ToString();
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey userSettings = baseKey.OpenSubKey(PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticService + "\\UserSettings", false))
                {
                    objEllipticCapability.Value = (userSettings != null).ToString();
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            return objEllipticCapability;
        }

        /// <summary>
        /// The OnBattery Enable value that SetElipticHPDSetting writes (with PluggedIn) as 1/0.
        /// </summary>
        public PayloadTypes.Setting getEllipticSetting()
        {
            PayloadTypes.Setting objEllipticSetting = new PayloadTypes.Setting();
            objEllipticSetting.Key = PayloadTypes.SmartSenseContractConstants.Get.szEllipticHPDSetting;
            objEllipticSetting.Value = false.ToString();
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey onBattery = baseKey.OpenSubKey(PayloadTypes.SmartSenseContractConstants.Get.szRegPathEllipticService + "\\UserSettings\\OnBattery", false))
                {
                    if (onBattery != null)
                    {
                        objEllipticSetting.Value = (Convert.ToInt32(onBattery.GetValue("Enable", 0)) == 1).ToString();
                    }
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            return objEllipticSetting;
        }

        /// <summary>
        /// An absent key or value reads as 0.
        /// </summary>
        private PayloadTypes.Setting getHPDSetting(string key, Func<int, string> toValue)
        {
            int value = 0;
            try
            {
                using (RegistryKey hpdRegKey = Registry.LocalMachine.OpenSubKey(LISS_HPD_REGISTRY_PATH, false))
                {
                    if (hpdRegKey != null)
                    {
                        value = Convert.ToInt32(hpdRegKey.GetValue(key, 0));
                    }
                }
            }
            catch
            {
                //ignore any exception and still return the default values
            }
            return new PayloadTypes.Setting { Key = key, Value = toValue(value) };
        }
    }
}
