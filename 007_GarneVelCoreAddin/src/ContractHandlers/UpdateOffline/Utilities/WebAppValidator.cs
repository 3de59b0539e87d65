/*
 * Decides which downloaded web-app folders can be used by checking their zip files against signed
 * subscription.xml files and the preload folder. A folder is trusted when its name matches a known
 * revision and every zip's SHA-256 appears in one subscription's app list or among the preload
 * zips. Trusted folders keep their streams open in a shared cache, which blocks deletion until
 * ReleaseLockedFolder closes them. GetLatestValidWebAppForClient walks a client's timestamp
 * folders newest first and returns the first one that passes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public static class WebAppValidator
    {
        /// <summary>
        /// Maps a full folder path to the streams holding its files open. An entry means the folder
        /// passed validation and won't be checked again until it is released.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<FileStream>> TrustedWebApp =
            new ConcurrentDictionary<string, List<FileStream>>();

        #region  public
        /// <summary>
        /// Folder creation failures are only logged. If a base folder is still missing,
        /// GetDirectories throws and the whole pass ends in the catch.
        /// </summary>
        public static void ValidateAllFoldersForInstalledClients()
        {
            try
            {
                //Create Experiences and Preload folders if it not exists
                if (!SystemSecureFolder.CreateFolder(UpdateConfig.LocalDownloadBasePath))
                {
                    LogUtil.Logger.Error($"Failed to create folder:{UpdateConfig.LocalDownloadBasePath}.");
                }

                if (!SystemSecureFolder.CreateFolder(UpdateConfig.PreloadBasePath))
                {
                    LogUtil.Logger.Error($"Failed to create folder:{UpdateConfig.PreloadBasePath}.");
                }

                string[] clientsFolders = Directory.GetDirectories(UpdateConfig.LocalDownloadBasePath);
                foreach (string clientDir in clientsFolders)
                {
                    GetLatestValidWebAppForClient(clientDir);
                }
                string[] clientsPreloadFolders = Directory.GetDirectories(UpdateConfig.PreloadBasePath);
                foreach (string clientDir in clientsPreloadFolders)
                {
                    GetLatestValidWebAppForClient(clientDir);
                }
            }
            catch
            {
                LogUtil.Logger.Error("Failed to get validation folders.");
            }
        }

        /// <summary>
        /// Returns the full path of the newest folder that validates, or null when none does or the
        /// folder is missing. Once one folder passes, older ones are not examined. Names that match
        /// the wildcard but not the yyyyMMdd-HHmm format, such as abcdefgh-ijkl, are dropped before
        /// sorting.
        /// </summary>
        public static string GetLatestValidWebAppForClient(string clientFolder)
        {
            if (!Directory.Exists(clientFolder))
            {
                LogUtil.Logger.Error($"Directory {clientFolder} does not exist");
                return null;
            }

            // The client id is the last segment of clientFolder, and ValidateFolder uses it to
            // find the matching preload folder.
            string clientId = new DirectoryInfo(clientFolder).Name;
            var dirSortedDesc = new DirectoryInfo(clientFolder).GetDirectories("????????-????")
                .Where(it => DateTime.TryParseExact(it.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                .OrderByDescending(p => DateTime.ParseExact(p.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture));

            string latestValidFolder = null;
            foreach (var folder in dirSortedDesc)
            {
                try
                {
                    ValidateFolder(folder.FullName, clientId);
                    latestValidFolder = folder.FullName;
                    break;
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Warn($"Exception when validate folder:{folder} ,exception:{e.Message}.");
                }
            }

            return latestValidFolder;
        }

        /// <summary>
        /// Closes the streams held for a validated folder so its files can be changed or deleted. A
        /// folder not in the cache is ignored.
        /// </summary>
        public static void ReleaseLockedFolder(DirectoryInfo validatedFolder)
        {
            if (validatedFolder == null || !TrustedWebApp.TryRemove(validatedFolder.FullName, out var lockedStreams))
            {
                return;
            }

            foreach (FileStream fileStream in lockedStreams)
            {
                fileStream.Dispose();
            }
        }

        public static bool ValidateWebAppFolder(string destFolder, string clientId)
        {
            try
            {
                ValidateFolder(destFolder, clientId);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }
            LogUtil.Logger.Warn($"{destFolder} is invalidated");
            return false;
        }

        /// <summary>
        /// Throws when the file is missing, empty or fails the signature check; otherwise parses it
        /// into a WebAppConfig.
        /// </summary>
        public static WebAppConfig ReadSubscriptionFile(string subscriptionPath)
        {
            if (!File.Exists(subscriptionPath))
            {
                throw new Exception("subscription.xml not exists.");
            }

            // Load subscription.xml
            string subscriptionStr = File.ReadAllText(subscriptionPath);
            if (string.IsNullOrEmpty(subscriptionStr))
            {
                throw new Exception("subscription is Null Or Empty");
            }

            if (!CvHelper.IsXmlStringTrusted(subscriptionStr, out var debugInfo))
            {
                throw new Exception($"subscription not trusted:{subscriptionPath}, {debugInfo}");
            }

            return WebAppConfig.FromXml(subscriptionStr);
        }
        #endregion

        #region  private
        private static void ValidateFolder(string folderPath, string clientId)
        {
            // Normalizing the path gives the same cache key whether callers pass relative,
            // slash-separated or full paths.
            folderPath = Path.GetFullPath(folderPath);
            if (TrustedWebApp.ContainsKey(folderPath))
            {
                return;
            }

            List<FileStream> fList = new List<FileStream>();
            bool trusted = false;
            // On exit, including when an exception is thrown, the opened streams go into the cache
            // if the folder was trusted and are closed otherwise.
            using (_ = new DisposeAction(() =>
            {
                if (trusted)
                {
                    TrustedWebApp[folderPath] = fList;
                }
                else
                {
                    foreach (var f in fList)
                    {
                        f.Dispose();
                    }
                }
            }))
            {
                // get installed subscription
                WebAppConfig installedWebAppConfig = GetWebAppConfig(folderPath, fList);
                // get preload subscription
                var preloadFolderPath = UpdateConfig.PreloadBasePath + "/" + clientId;
                WebAppConfig perloadWebAppConfig = null;
                string lastRevision = null;
                if (Directory.Exists(preloadFolderPath))
                {
                    perloadWebAppConfig = GetWebAppConfig(preloadFolderPath, fList);
                    UpdateManager.GetLatestRevisionFolder(preloadFolderPath,out lastRevision);
                }
                // The name check passes when the folder name equals the installed or preload
                // subscription's revision, the client id (consumer when null), or the latest
                // revision folder found in the preload folder.
                var folderName = new DirectoryInfo(folderPath).Name;

                // subscription should match the revision of the folder or the latest of preload folder or default(Consumer)
                if (installedWebAppConfig?.Revision != folderName &&
                    perloadWebAppConfig?.Revision != folderName &&
                    (folderName != (clientId ?? Config.UpdateConfig.FallbackClientName) && folderName != lastRevision))
                {
                    throw new Exception($"folderName:{folderName} mismatch.");
                }
                    
                // Load the apps in sbscription
                var installedSubscriptions = installedWebAppConfig.GetAllSubscriptions();
                // Preload zips are hashed without being added to the lock list. A null result
                // means there is no preload folder.
                var preloadApps = GetAllFiles(preloadFolderPath);

                if (installedSubscriptions?.Any() != true && preloadApps == null)
                {
                    throw new Exception("subscription is Null Or Empty");
                }

                // Load the hash of the zip files(may contain pkg service zip files)
                Dictionary<string, string> filesHash = new Dictionary<string, string>();
                // Only zips directly inside the folder are hashed. GetFileHash returns uppercase
                // hex, or null for an unreadable file, and the case-sensitive == comparisons below
                // depend on the lowercasing.
                foreach (string file in Directory.GetFiles(folderPath).Where(file => file.EndsWith(".zip")))
                {
                    fList.Add(File.OpenRead(file)); // Lock the file from deletion while checking
                    string fileName = Path.GetFileName(file);
                    filesHash[fileName] = CvHelper.GetFileHash(file)?.ToLowerInvariant();
                }

                // One subscription app set must account for every zip, each zip matching either
                // that set or the preload folder. With a.zip and b.zip present, a set listing
                // a.zip with its hash plus a preload b.zip with the same hash is enough. A b.zip
                // hash found in neither fails.
                if (installedSubscriptions != null && installedSubscriptions.Any(apps => filesHash.All(kv =>
                        (apps.ContainsKey(kv.Key) && apps[kv.Key] == kv.Value) ||
                        (preloadApps!=null && preloadApps.ContainsKey(kv.Key) && preloadApps[kv.Key] == kv.Value))))
                {
                    trusted = true;
                }

                // The preload folder alone is also enough when it holds every zip with the same
                // hash. A folder with no zips passes this test whenever a preload folder exists.
                if (preloadApps!=null && filesHash.All(kv => preloadApps.ContainsKey(kv.Key) && preloadApps[kv.Key] == kv.Value))
                {
                    trusted = true;
                }

                if (!trusted)
                {
                    throw new Exception($"folder:{folderPath} is invalid!");
                }
            }
        }

        /// <summary>
        /// Opens subscription.xml before reading it. The open read stream blocks deletion but still
        /// lets ReadAllText read the file. Returns null when the file is absent.
        /// </summary>
        private static WebAppConfig GetWebAppConfig(string folderPath, List<FileStream> fList)
        {
            var webAppPath = Path.Combine(folderPath, "subscription.xml");
            WebAppConfig subscription = null;

            if (File.Exists(webAppPath))
            {
                fList.Add(File.OpenRead(webAppPath)); // Lock the file from deletion while checking
                subscription = ReadSubscriptionFile(webAppPath);
            }

            return subscription;
        }

        private static Dictionary<string, string> GetAllFiles(string preloadFolderPath)
        {
            if (!Directory.Exists(preloadFolderPath))
            {
                return null;
            }

            var apps = new Dictionary<string, string>();
            // Load the hash of the zip files
            foreach (string file in Directory.GetFiles(preloadFolderPath).Where(file => file.EndsWith(".zip")))
            {
                string fileName = Path.GetFileName(file);
                apps[fileName] = CvHelper.GetFileHash(file)?.ToLowerInvariant();
            }
            return apps;
        }
        #endregion

    }

}
