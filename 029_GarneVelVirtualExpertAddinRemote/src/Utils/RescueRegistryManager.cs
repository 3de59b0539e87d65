/*
 * Makes sure the current user's session registry key holds the string value params set to -close.
 * CreateSubKey opens the key or creates it, and the value is written only when it is missing or
 * differs.
 */
namespace GarneVel.VirtualExpertAddin.RemoteDesktop.Utils
{
    using Microsoft.Win32;
    using VantageService.Utilities;

    internal class RescueRegistryManager
    {
        private const string KeyPath = "SOFTWARE\\LogMeInRescue\\Session";
        private const string ValueName = "params";
        private const string ValueData = "-close";

        public static bool EnsureRescueRegistry()
        {
            using (var registryKey = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                if (registryKey != null)
                {
                    var currentParams = registryKey.GetValue(ValueName);
                    // Values stored as another type are compared through ToString, so one whose
                    // text already reads -close is left as it is.
                    if (currentParams == null || currentParams.ToString() != ValueData)
                    {
                        registryKey.SetValue(ValueName, ValueData, RegistryValueKind.String);
                    }

                    return true;
                }

                VantageService.Utilities.LogUtil.Logger.Error("Failed to access or create the registry key: SOFTWARE\\LogMeInRescue\\Session");
                return false;
            }
        }
    }
}
