using Microsoft.Win32;

namespace PririZa
{
    /// <summary>
    /// The plugin's registry key, HKLM\SOFTWARE\Evritra\Pririzaplugin: the launch tag written on
    /// the first launch and the values the OOBE run records.
    /// </summary>
    internal static class RegistryAccessEx
    {
        internal const string KeyPath = @"SOFTWARE\" + Constants.DefaultCompany + @"\" + Constants.InstallDir;
        private const string LaunchTagName = "LaunchTag";

        /// <summary>True until the launch tag has been written.</summary>
        internal static bool IsFirstLaunch()
        {
            return ReadValue(LaunchTagName) == null;
        }

        internal static void SetLaunchTag()
        {
            WriteValue(LaunchTagName, 1);
        }

        internal static object ReadValue(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue(name);
            }
        }

        internal static void WriteValue(string name, object value)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
