using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace ThinkSmartSenseAddin
{
    /// <summary>
    /// Answers the capability queries of Get-Capability and reads the SmartSense settings back, from
    /// what the sensing and ITS services publish in the registry. Value and subkey names are the
    /// contract keys themselves (Gen, DYTCVersion, CQL, MMC, ...). Each query returns its default
    /// ("False", 0) when a key or value is missing.
    /// </summary>
    public class SmartSenseResponseAgent
    {
        private const string SERVICES_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\";
        private const string SMARTSENSE_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\SmartSense\Parameters";
        private const string ITS_REGISTRY_PATH = @"SYSTEM\CurrentControlSet\Services\LITSSVC\IC\";
        private const string ITS_SERVICE_NAME = "LITSSvc";
        private const string PM_DRIVER_NAME = "PMDRV";
        private const string EM_DRIVER_NAME = "EMDRV";

        public string GetSmartSenseCapability()
        {
            return KeyExists(SMARTSENSE_REGISTRY_PATH).ToString();
        }

        public string GetKeyboardBacklightCapability()
        {
            return (ReadDWord(SMARTSENSE_REGISTRY_PATH, PayloadTypes.SmartSenseContractConstants.Get.szAutoKeyboardBacklightControl) != 0).ToString();
        }

        public string GetLegacyHPDCapability()
        {
            return KeyExists(SMARTSENSE_REGISTRY_PATH + @"\HPD").ToString();
        }

        public int GetMachineGen()
        {
            return ReadDWord(ITS_REGISTRY_PATH, PayloadTypes.SmartSenseContractConstants.Get.String_MachineGen);
        }

        public int GetDYTCVersion()
        {
            return ReadDWord(ITS_REGISTRY_PATH, PayloadTypes.SmartSenseContractConstants.Get.szDYTCVersion);
        }

        public bool GetPMDriverState()
        {
            return KeyExists(SERVICES_REGISTRY_PATH + PM_DRIVER_NAME);
        }

        public bool GetEMDriverState()
        {
            return KeyExists(SERVICES_REGISTRY_PATH + EM_DRIVER_NAME);
        }

        /// <summary>
        /// True only when the service is installed and running; a missing service (or no service
        /// manager) gives false.
        /// </summary>
        public bool GetITSSvcState()
        {
            try
            {
                using (ServiceController service = new ServiceController(ITS_SERVICE_NAME))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch
            {
                return false;
            }
        }

        public bool GetCQLCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szCQL);
        public bool GetTIOCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szTIO);
        public bool GetFHPCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szFHP);
        public bool GetAMTCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szAMT);
        public bool GetMWSCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szMWS);
        public bool GetDGPUOFFCapability() => KeyExists(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szDGPUOFF);

        /// <summary>
        /// Mode 1, 2 or 3 (Cool, Optimized, Performance, the CurrentSetting codes getMMCState reads)
        /// is supported when bit mode-1 of the MMC subkey's Capability value is set.
        /// </summary>
        public bool GetMMCCapability(int mode)
        {
            return (ReadDWord(ITS_REGISTRY_PATH + PayloadTypes.SmartSenseContractConstants.Get.szMMC, "Capability") & (1 << (mode - 1))) != 0;
        }

        /// <summary>
        /// Reads one SmartSense setting as the service stores it: BrowsingModeTime in seconds (sent
        /// as minutes * 60) comes back in minutes, every other key is a 1/0 switch given as
        /// "True"/"False".
        /// </summary>
        public PayloadTypes.Setting GetSmartSenseSetting(string key)
        {
            int value = ReadDWord(SMARTSENSE_REGISTRY_PATH, key);
            return new PayloadTypes.Setting
            {
                Key = key,
                Value = key == PayloadTypes.SmartSenseContractConstants.Get.szBrowsingModeTime ? (value / 60).ToString() : (value == 1).ToString()
            };
        }

        private static bool KeyExists(string path)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    return key != null;
                }
            }
            catch
            {
                return false;
            }
        }

        private static int ReadDWord(string path, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path, false))
                {
                    return key == null ? 0 : Convert.ToInt32(key.GetValue(name, 0));
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
