/*
 * Decides whether any app is currently using the webcam. After a change notification it scans the
 * current user's camera consent registry entries and reports true or false through
 * OnCameraStatesChanged. Most app entries sit one level below the root; entries under NonPackaged
 * sit one level deeper.
 */
using System;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.LogUtil;

namespace BrivoRix.Common
{
    public class CameraManager
    {
        public static IRegistryQuery RegistryQuery { get; set; }

        public const string CameraMonitorHCUPath = @"HKEY_CURRENT_USER\SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\CAPABILITYACCESSMANAGER\CONSENTSTORE\WEBCAM";

        public static event Action<bool> OnCameraStatesChanged;

        public static void HCUCameraStatesChanged(string value)
        {
            Logger.Debug($"in HCUCameraStatesChanged - {value}");
            // The value passed in is only logged; the whole tree is rescanned.
            CameraStatesChanged(CameraMonitorHCUPath);
        }

        private static void CameraStatesChanged(string rootRegPath)
        {
            var subKeys = RegistryQuery?.QuerySubKeys(rootRegPath, true);
            Logger.Debug($"in CameraStatesChanged subkeys length - {subKeys?.Length}");
            // With no query object or no subkeys, the method returns without raising the event.
            if (subKeys == null || subKeys.Length == 0) return;
            foreach (var subKey in subKeys)
            {
                var regKey = $"{rootRegPath}\\{subKey}";
                // NonPackaged holds one more level of entries, so its children are checked instead
                // of the key itself.
                if (subKey == "NonPackaged")
                {

                    Logger.Debug($"in CameraStatesChanged NonPackaged - {subKey}");
                    var subSubKeys = RegistryQuery?.QuerySubKeys(regKey, true);
                    if (subSubKeys != null && subSubKeys.Length > 0)
                    {
                        foreach (var subSubKey in subSubKeys)
                        {
                            if (HasCameraUsingFlag($"{regKey}\\{subSubKey}"))
                            {
                                // The first entry found in use ends the scan with true.
                                OnCameraStatesChanged?.Invoke(true);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    if (HasCameraUsingFlag(regKey))
                    {
                        Logger.Debug($"in CameraStatesChanged else - {regKey}");
                        OnCameraStatesChanged?.Invoke(true);
                        return;
                    }
                }
            }
            OnCameraStatesChanged?.Invoke(false);
        }

        private static bool HasCameraUsingFlag(string regKey)
        {
            Logger.Debug($"in HasCameraUsingFlag - {regKey}");
            var flag = RegistryQuery?.QueryValue(regKey, "LastUsedTimeStop",true)?.ToString();
            // A LastUsedTimeStop value of "0" counts as in use; a missing or other value counts as
            // not in use.
            return flag == "0";
        }
    }
}
