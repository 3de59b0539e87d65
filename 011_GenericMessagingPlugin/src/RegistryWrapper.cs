namespace GenericMessagingPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// The registry key locator for the 32-bit and 64-bit registry views
    /// </summary>
    internal class RegistryWrapper
    {
        /// <summary>
        /// The root keys present in Windows
        /// </summary>
        private static readonly IReadOnlyDictionary<string, RegistryHive> RootKeyDictionary =
            new Dictionary<string, RegistryHive>
            {
                { "HKEY_CLASSES_ROOT", RegistryHive.ClassesRoot },
                { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
                { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
                { "HKEY_USERS", RegistryHive.Users },
                { "HKEY_CURRENT_CONFIG", RegistryHive.CurrentConfig }
            };

        /// <summary>
        /// Locates the key.
        /// </summary>
        /// <param name="registryKeyPath">The registry key path.</param>
        /// <returns>the registry key</returns>
        public static RegistryKey LocateKey(string registryKeyPath)
        {
            return LocateKey(registryKeyPath, false);
        }

        /// <summary>
        /// Locates the key.
        /// </summary>
        /// <param name="registryKeyPath">The registry key path.</param>
        /// <param name="createIfNotExists">if set to <c>true</c> [create if not exists].</param>
        /// <param name="writable">if set to true [writable]</param>
        /// <returns>the registry key</returns>
        /// <exception cref="ArgumentException">cannot be null</exception>
        /// <exception cref="InvalidOperationException">Unable to locate root key using registry</exception>
        public static RegistryKey LocateKey(string registryKeyPath, bool createIfNotExists, bool writable = false)
        {
            // Null, empty and whitespace paths all throw. ArgumentNullException is a subclass of
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(registryKeyPath))
            {
                throw new ArgumentNullException("registryPath");
            }

            // Opens the subkey with the caller's writable flag. It creates the subkey only when
            // create is true.
            Func<RegistryView, RegistryHive, string, bool, RegistryKey> locator = (registryView, hive, subkeyPath, create) =>
                {
                    var rootLocator = RegistryKey.OpenBaseKey(hive, registryView);
                    if (rootLocator == null)
                    {
                        throw new InvalidOperationException($"Unable to locate root key {hive} using view {registryView}");
                    }

                    var key = rootLocator.OpenSubKey(subkeyPath, writable);
                    if (key == null && create)
                    {
                        key = rootLocator.CreateSubKey(subkeyPath);
                    }

                    return key;
                };

            RegistryKey keyData = null;
            // The root is matched by a case-sensitive prefix. A path with a lower-case or unknown
            // root returns null instead of throwing.
            var kvPair = RootKeyDictionary.FirstOrDefault(m => registryKeyPath.StartsWith(m.Key));
            if (kvPair.Key == null)
            {
                return null;
            }

            // For example, "HKEY_CURRENT_USER\Software\X" becomes "Software\X". Leading
            // backslashes and slashes are dropped.
            var subKey = registryKeyPath.Remove(0, kvPair.Key.Length).TrimStart('\\', '/');
            // The 32-bit view is searched first. A key that exists in both views is read from the
            // 32-bit view.
            keyData = locator(RegistryView.Registry32, kvPair.Value, subKey, false) ??
                      locator(RegistryView.Registry64, kvPair.Value, subKey, false);
            // Creation happens only when neither view has the key. It uses the default view of the
            // current process.
            if (keyData == null & createIfNotExists)
            {
                keyData = locator(RegistryView.Default, kvPair.Value, subKey, true);
            }

            return keyData;
        }
    }
}
