using System;
using System.Collections.Generic;
using System.Linq;
using Evritra.VantageService.Utilities.Addin;
using Newtonsoft.Json;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Machines whose colour temperature goes through the panel's colour calibration: the SMBIOS
    /// family names listed in the cloud setting "EyeCareModeWhiteList" (a JSON array).
    /// </summary>
    public static class WhiteList
    {
        public static bool GetVersionSupported()
        {
            return IsFamilyListed("EyeCareModeWhiteList");
        }

        /// <summary>
        /// A missing or unreadable list, or a machine without a family name, is not listed.
        /// Matching ignores case.
        /// </summary>
        internal static bool IsFamilyListed(string cloudSettingName)
        {
            try
            {
                string family = Evritra.VantageService.Utilities.DeviceInformation.Device.Smbios.Family;
                if (string.IsNullOrEmpty(family) || !AddinEnvironment.CloudSettings.TryGetValue(cloudSettingName, out string json))
                {
                    return false;
                }
                var families = JsonConvert.DeserializeObject<List<string>>(json);
                return families != null && families.Contains(family, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(cloudSettingName + " check failed:" + ex.Message);
                return false;
            }
        }
    }
}
