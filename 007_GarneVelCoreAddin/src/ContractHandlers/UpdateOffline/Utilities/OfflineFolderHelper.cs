/*
 * Finds the folder of bundled offline content inside an installed client application. Client
 * definitions are read once from the cloud SupportedClients setting. A client with a package
 * family name is located through the Windows package manager; otherwise its uninstall registry
 * keys supply the install path. Under that path, the first directory named offline that directly
 * holds zip files is returned. Every failed lookup yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Windows.Management.Deployment;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    internal class OfflineFolderHelper
    {
        #region  private

        private const string UninstallKeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Built once and keyed by lowercased client id. It is null when the cloud setting is
        /// missing or unreadable. Ids that differ only in case make ToDictionary throw during type
        /// initialization.
        /// </summary>
        private static readonly Dictionary<string, ClientInfo> SupportedClients =
            UpdateScheduler.GetClientsCloudSettings()?.ToDictionary(
                it => it.Id.ToLowerInvariant());

        #endregion

        #region  public

        /// <summary>
        /// An explicit static constructor makes the type initialize exactly on first use, so
        /// SupportedClients reads cloud settings only when the class is first touched.
        /// </summary>
        static OfflineFolderHelper()
        {
        }

        /// <summary>
        /// A null or empty clientId falls back to consumer. The lookup is case-sensitive against
        /// lowercased keys, so a mixed-case id returns null. A package family name takes precedence
        /// over uninstall keys, and a client with neither returns null.
        /// </summary>
        public static string GetForClient(string clientId)
        {
            if (string.IsNullOrEmpty(clientId))
            {
                clientId = "consumer";
            }

            try
            {
                if (SupportedClients?.ContainsKey(clientId) != true)
                {
                    return null;
                }

                ClientInfo client = SupportedClients[clientId];
                if (client.PackageFamilyName != null)
                {
                    return GetOfflineFolderPath(GetUwpInstallLocation(client.PackageFamilyName));
                }

                if (client.UninstallKeys != null)
                {
                    return GetOfflineFolderPath(GetWin32AppInstallLocation(client.UninstallKeys));
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to get offline folder, error:{e.Message}");
            }

            return null;
        }

        #endregion

        #region  private
        /// <summary>
        /// Returns the install path of the first package in the family whose location can be read.
        /// Packages that throw are logged and skipped.
        /// </summary>
        private static string GetUwpInstallLocation(string packageFamilyName)
        {
            PackageManager pm = new PackageManager();
            foreach (var package in pm.FindPackages(packageFamilyName))
            {
                try
                {
                    return package.InstalledLocation.Path;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn(e.Message);
                }
            }

            return null;
        }


        /// <summary>
        /// Searches the 32-bit registry view of HKLM, then its 64-bit view, then the uninstall key
        /// of each user hive loaded under HKEY_USERS. Returns the first non-null install location
        /// found.
        /// </summary>
        private static string GetWin32AppInstallLocation(string[] clientUninstallKeys)
        {
            string result;
            using (RegistryKey baseKey32 =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey uninstallKey32 = baseKey32.OpenSubKey(UninstallKeyPath))
            {
                result = QueryInstallLocation(uninstallKey32, clientUninstallKeys);
                if (result != null)
                {
                    return result;
                }
            }

            using (RegistryKey baseKey64 =
                RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey uninstallKey64 = baseKey64.OpenSubKey(UninstallKeyPath))
            {
                result = QueryInstallLocation(uninstallKey64, clientUninstallKeys);
                if (result != null)
                {
                    return result;
                }
            }

            using (RegistryKey usersKey = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                string[] userSids = usersKey.GetSubKeyNames();
                foreach (string userSid in userSids)
                {
                    using (RegistryKey userKey = usersKey.OpenSubKey(userSid))
                    {
                        // A user may not be login, so it has no data in HKEY_USERS
                        if (userKey == null)
                        {
                            continue;
                        }

                        using (RegistryKey uninstallKeyUser = userKey.OpenSubKey(UninstallKeyPath))
                        {
                            result = QueryInstallLocation(uninstallKeyUser, clientUninstallKeys);
                            if (result != null)
                            {
                                return result;
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only the first listed subkey name that exists is read. Its InstallLocation value, or
        /// null if that value is absent, is returned without trying later names. A null
        /// uninstallKey, as when the path is missing in that registry view, gives null.
        /// </summary>
        private static string QueryInstallLocation(RegistryKey uninstallKey, string[] clientUninstallKeys)
        {
            if (uninstallKey == null)
            {
                return null;
            }

            string result;
            foreach (string clientUninstallKeyName in clientUninstallKeys)
            {
                using (RegistryKey garneVelKey = uninstallKey.OpenSubKey(clientUninstallKeyName))
                {
                    if (garneVelKey == null)
                    {
                        continue;
                    }

                    result = garneVelKey.GetValue("InstallLocation")?.ToString();
                }

                return result;
            }

            return null;
        }

        /// <summary>
        /// Searches the whole tree under installLocation, and an access error anywhere in that tree
        /// ends the search with null. When several offline folders exist, the first one with a zip
        /// directly inside wins; if none has one, the result is null.
        /// </summary>
        private static string GetOfflineFolderPath(string installLocation)
        {
            try
            {
                if (installLocation != null)
                {
                    string[] directories =
                        Directory.GetDirectories(installLocation, "offline", SearchOption.AllDirectories);

                    if (directories.Any())
                    {
                        // Maybe there are several folders named "offline", we choose the one containing zip files.
                        return directories.FirstOrDefault(dir => Directory.GetFiles(dir, "*.zip").Any());
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Failed to get offlineFolder,exception:{e.Message}.");
            }

            return null;
        }
        #endregion
    }
    
}
