/*
 * Turns registry paths that start with a hive name into keys the plug-in can open while it runs as
 * the system. An HKEY_CURRENT_USER path goes to the given user's hive under HKEY_USERS, and an
 * HKEY_LOCAL_MACHINE path opens directly. LocateKey hands back the key, and the two helpers read a
 * value as text or write a string value, reporting failure instead of throwing.
 */
using System;
using Microsoft.Win32;

namespace GenericTelemetryPlugin.Utilities
{
    /// <summary>
    /// The registry as the plug-in sees it from the system's context: HKEY_CURRENT_USER stands for the
    /// hive of the user with the given SID (HKEY_USERS\&lt;sid&gt;).
    /// </summary>
    internal static class SystemContextRegistryAgent
    {
        private const string CurrentUser = "HKEY_CURRENT_USER";
        private const string LocalMachine = "HKEY_LOCAL_MACHINE";

        public static RegistryKey LocateKey(bool createIfNotExists, string sid, string registryKeyPath, bool writable)
        {
            RegistryKey root;
            string subKey;
            if (registryKeyPath.StartsWith(CurrentUser, StringComparison.OrdinalIgnoreCase))
            {
                root = Registry.Users;
                // The rest of the path keeps its leading backslash, so
                // "HKEY_CURRENT_USER\Software\X" becomes "<sid>\Software\X".
                subKey = sid + registryKeyPath.Substring(CurrentUser.Length);
            }
            else if (registryKeyPath.StartsWith(LocalMachine, StringComparison.OrdinalIgnoreCase))
            {
                root = Registry.LocalMachine;
                // Leading backslashes are trimmed, so "HKEY_LOCAL_MACHINE\SOFTWARE\X" opens
                // "SOFTWARE\X".
                subKey = registryKeyPath.Substring(LocalMachine.Length).TrimStart('\\');
            }
            else
            {
                throw new ArgumentException($"Unknown registry root in {registryKeyPath}");
            }

            // An existing key opens with the requested access. A key is created, and comes back
            // writable, only when it is missing and createIfNotExists is set; otherwise the result
            // is null.
            return root.OpenSubKey(subKey, writable) ?? (createIfNotExists ? root.CreateSubKey(subKey) : null);
        }

        public static string GetKeyValueAsString(RegistryKey key, string valueName)
        {
            // A null key gives null, while a missing value gives an empty string through
            // Convert.ToString.
            return key == null ? null : Convert.ToString(key.GetValue(valueName));
        }

        public static bool TrySetKeyStringValue(RegistryKey key, string valueName, string value)
        {
            try
            {
                // Any failure, including a null key or a key opened read-only, returns false
                // rather than throwing.
                key.SetValue(valueName, value, RegistryValueKind.String);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
