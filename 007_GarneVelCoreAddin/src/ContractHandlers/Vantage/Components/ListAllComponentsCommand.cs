/*
 * Reports installed component versions as a JSON map from component name to version string. The
 * map starts with the service's own executable version, found through its service registry entry.
 * It then adds each add-in manifest found under the add-in root, keyed by the manifest's name and
 * version. When the ImController service has a readable executable, it also adds that service and
 * the file versions of its plugin and package DLLs. Unreadable versions appear as null values, and
 * errors in the ImController part are logged instead of failing the request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.EventHub;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.Vantage.Components
{
    public static class ListAllComponentsCommand
    {
        /// <summary>
        /// The payload argument is not used; only the Payload field of the response is set.
        /// </summary>
        public static Response Handle(string payload, Action<Response> progressCallback)
        {
            var dict = GetVantageServiceComponents();
            GetImcComponentsInfo(dict);

            return new Response
            {
                Payload = dict.ToJson()
            };
        }

        private static Dictionary<string, string> GetVantageServiceComponents()
        {
            var dict = new Dictionary<string, string>
            {
                ["GarneVelService"] = GetServiceVersion("GarneVelService")?.ToString()
            };
            var di = new DirectoryInfo(VantageConfigUtil.AddinRootFolder);

            // Manifests are read recursively and have no catch here, so an unreadable manifest
            // throws out of the request; a later manifest with the same name overwrites an earlier
            // one.
            var files = di.GetFiles("AddinManifest.xml", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                AddinManifest manifest = AddinManifest.FromXml(File.ReadAllText(file.FullName));
                dict[manifest.Name] = manifest.Version;
            }

            return dict;
        }

        private static void GetImcComponentsInfo(Dictionary<string, string> dict)
        {
            try
            {
                // If the service is not registered or its file is missing, no ImController, plugin
                // or package entries are added.
                if (GetServiceVersion("ImControllerService") == null)
                {
                    return;
                }

                dict["ImControllerService"] = GetServiceVersion("ImControllerService").ToString();
                var di = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                                           "\\Evritra\\ImController\\Plugins");

                var plugins = di.GetFiles("*Plugin.dll", SearchOption.AllDirectories);
                foreach (var plugin in plugins)
                {
                    // Example: "AudioPlugin.dll" becomes key "AudioPlugin"; files with the same
                    // name in different subfolders overwrite each other, and the last one found
                    // wins.
                    var componentName = plugin.Name.Replace(".dll", string.Empty);
                    var fileVersion = GetFileVersion(plugin.FullName)?.ToString();
                    dict[componentName] = fileVersion;
                }

                var packages = di.GetFiles("*Package.dll", SearchOption.AllDirectories);
                foreach (var package in packages)
                {
                    var componentName = package.Name.Replace(".dll", string.Empty);
                    var fileVersion = GetFileVersion(package.FullName)?.ToString();
                    dict[componentName] = fileVersion;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Reads the service's ImagePath from its registry entry and returns that file's version,
        /// or null when the value or file is missing.
        /// </summary>
        private static Version GetServiceVersion(string serviceName)
        {
            var dataStr = Device.Registry.QueryValue($"HKLM\\SYSTEM\\CurrentControlSet\\Services\\{serviceName}", "ImagePath", true);
            return GetFileVersion(dataStr);
        }

        private static Version GetFileVersion(string filePath)
        {
            try
            {
                if (String.IsNullOrEmpty(filePath))
                {
                    return null;
                }

                // Example: "\"%ProgramFiles%\\X\\svc.exe\"" is first expanded and then stripped of
                // quotes, giving a plain path that File.Exists can check.
                filePath = Environment.ExpandEnvironmentVariables(filePath);
                filePath = filePath.Replace("\"", string.Empty);

                if (!File.Exists(filePath))
                {
                    LogUtil.Logger.Info("file: " + filePath + " not exist.");
                    return null;
                }

                var versionInfo = FileVersionInfo.GetVersionInfo(filePath);
                LogUtil.Logger.Info(string.Format("GetFileVersion: {0} version: {1}.{2}.{3}.{4}", filePath,
                    versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart,
                    versionInfo.FilePrivatePart));
                // The version is built from the file-version parts, not the product version.
                return new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart,
                    versionInfo.FilePrivatePart);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Info("Exception while GetFileVersion: " + filePath + ", ErrMsg: " + ex.Message);
            }

            return null;
        }
    }
}
