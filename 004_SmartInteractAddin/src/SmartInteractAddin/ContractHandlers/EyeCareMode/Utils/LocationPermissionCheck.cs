using System;
using Microsoft.Win32;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// The location consents Windows keeps in the capability access manager's consent store: the
    /// device's (HKLM), the user's for apps (HKCU) and each companion app's (HKCU, a subkey per
    /// package family). Each holds a "Value" of "Allow" or "Deny".
    /// </summary>
    public static class LocationPermissionCheck
    {
        public enum LocationPermission
        {
            Allow,
            Deny
        }

        public static readonly string strDeviceRS = @"SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\location";

        public static readonly string strServiceRS = strDeviceRS;

        public static readonly string strCompanionRS = strDeviceRS + "\\" + InstallationChecker.VantageFamilyName;

        public static readonly string strCompanionBetaRS = strDeviceRS + "\\" + InstallationChecker.VantageBetaFamilyName;

        public static readonly string strEnterpriseRS = strDeviceRS + "\\" + InstallationChecker.SettingsForEnterpriseFamiliyName;

        /// <summary>
        /// Device, user, companion, companion beta and enterprise settings app, in that order. A
        /// consent never given is null.
        /// </summary>
        public static Tuple<LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?, LocationPermission?> GetDetailedLocationPermission()
        {
            return Tuple.Create(
                GetPermission(Registry.LocalMachine, strDeviceRS),
                GetPermission(Registry.CurrentUser, strServiceRS),
                GetPermission(Registry.CurrentUser, strCompanionRS),
                GetPermission(Registry.CurrentUser, strCompanionBetaRS),
                GetPermission(Registry.CurrentUser, strEnterpriseRS));
        }

        private static LocationPermission? GetPermission(RegistryKey hive, string path)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                string value = key?.GetValue("Value") as string;
                if (value == null)
                {
                    return null;
                }
                return string.Equals(value, "Allow", StringComparison.OrdinalIgnoreCase) ? LocationPermission.Allow : LocationPermission.Deny;
            }
        }
    }
}
