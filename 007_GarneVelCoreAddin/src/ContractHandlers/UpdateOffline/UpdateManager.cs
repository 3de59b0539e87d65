/*
 * Keeps a per-client offline copy of web-app bundles current by comparing revision names in the
 * form yyyyMMdd-HHmm across three places: the preload folder under PreloadBasePath, the downloaded
 * folders under LocalDownloadBasePath, and the offline folder given by OfflineFolderHelper.
 * PerformWebAppUpdate drives the work: it takes a per-client non-blocking lock and fetches the
 * latest subscription. It then decides whether a download is needed, downloads into a folder named
 * after the revision, and finally validates, links, prunes and fires a refresh event.
 * IsFirstRevisionHigher and GetLatestRevisionFolder are also used by GetLatestFolderCommand. The
 * only in-memory state is the per-client event dictionary.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Algorithm;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.StringUtil;
using Microsoft.Win32;
using Vanara.PInvoke;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    internal static class UpdateManager
    {
        /// <summary>
        /// One AutoResetEvent per client name, used as a non-blocking per-client lock by
        /// PerformWebAppUpdate; no code here removes an entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AutoResetEvent> EventDict =
            new ConcurrentDictionary<string, AutoResetEvent>();

        /// <summary>
        /// Registry path read by IsUpdateDisabled, which is only consulted on internal hosts.
        /// </summary>
        private const string VantageCoreAddinSettings = "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\VantageService\\AddinData\\VantageCoreAddin";
        /// <summary>
        /// Returns normally when the subscription cannot be fetched or a preload revision is at
        /// least as new; a no-op decision and every failure are thrown as exceptions, which callers
        /// turn into error responses. groupFilter is passed to GetValidSubscription to narrow which
        /// apps are downloaded.
        /// </summary>
        public static void PerformWebAppUpdate(string clientId, Func<AppGroup, bool> groupFilter = null)
        {
            if (ShouldUpdate() == false)
            {
                throw new Exception("Offline Update switch is set to false, no updates will be performed.");
            }
            // A null or empty client id maps to "consumer" only for the lock key and the
            // downloader; the folder paths below still use clientId unchanged.
            var client = string.IsNullOrEmpty(clientId) ? "consumer" : clientId;
            var waitEvent = GetAutoResetEvent(client);
            // The event starts signaled, so WaitOne(0) succeeds for the first caller and resets
            // it; a second concurrent call for the same client gets false at once instead of
            // blocking.
            if (!waitEvent.WaitOne(0))
            {
                throw new Exception("already updating...");
            }

            // Setting the event on dispose releases the per-client lock on every exit path,
            // including early returns and thrown exceptions.
            using (new DisposeAction(() => { waitEvent.Set(); }))
            {
                LogUtil.Logger.Info($"client:{client} start to download config for Updating offline resource. ");
                var preloadClientPath = UpdateConfig.PreloadBasePath + "/" + clientId;
                string preloadRevision = null;
                var subscriptionPath = Path.Combine(preloadClientPath, "subscription.xml");
                // The preload revision is taken from the Revision in subscription.xml, not from
                // the folder name.
                if (Directory.Exists(preloadClientPath) && File.Exists(subscriptionPath))
                {
                    preloadRevision = WebAppValidator.ReadSubscriptionFile(subscriptionPath).Revision;
                    DeletePreloadFolderIfNeeded(clientId, preloadRevision);
                    // DeletePreloadFolderIfNeeded may have removed the whole preload client
                    // folder. Clearing the revision then makes later comparisons treat the preload
                    // as absent, since IsFirstRevisionHigher returns false for null.
                    if (Directory.Exists(preloadClientPath) == false)
                        preloadRevision = null;
                }
                
                var subscription = new WebAppConfigFetcher(clientId).LatestSubscription;
                // Without a subscription nothing can be downloaded, so only the existing local
                // folders are checked and seeded from the preload before returning normally.
                if (string.IsNullOrEmpty(subscription))
                {
                    LogUtil.Logger.Warn("Can not get the WebApp's latest subscription.");
                    ValidateFolder(clientId, preloadClientPath, preloadRevision);
                    return;
                }

                var latestWebAppConfig = WebAppConfig.FromXml(subscription);
                // Revision-named subfolders inside the preload client folder are checked first;
                // when one is at least as new as the subscription, it has already been copied into
                // the download area.
                if (IsLegacyPreloadRevisionHigher(clientId, preloadClientPath, latestWebAppConfig))
                {
                    LogUtil.Logger.Info("Legacy Preload Folder's revision is higher!");
                    return;
                }

                // Equal revisions count as higher, so a preload matching the latest subscription
                // is copied locally rather than downloaded again.
                if (IsFirstRevisionHigher(preloadRevision, latestWebAppConfig.Revision))
                {
                    CreatePreloadFolderIfNoUpdate(preloadClientPath, preloadRevision, clientId);
                    LogUtil.Logger.Info("Preload revision is higher!");
                    return;
                }

                var apps = latestWebAppConfig.GetValidSubscription(groupFilter);
                if (ShouldUpdate(clientId, latestWebAppConfig.Revision, apps) == false)
                {
                    ValidateFolder(clientId, preloadClientPath, preloadRevision);
                    CreateSymbolicLinkToPreloadFolder(clientId);
                    // Validation and linking still run so the local copy stays usable, but the
                    // outcome is reported to the caller as an exception.
                    throw new Exception("No need to update!");
                }

                var basePath = $"{UpdateConfig.LocalDownloadBasePath}/{clientId}";
                if (SystemSecureFolder.CreateFolder(basePath) == false)
                    throw new Exception("Failed to create folder:" + basePath + ".");
                var revisionFolderPath = Path.Combine(basePath, latestWebAppConfig.Revision);
                // Apps are downloaded into a folder named after the subscription revision, the
                // name that every later revision comparison parses.
                var success = AppDownloader.DownloadApps(client, revisionFolderPath, apps);
                if (success == false)
                    throw new Exception("Download apps failed.");
                var xmlPath = Path.Combine(revisionFolderPath, "subscription.xml");
                // The subscription text is saved beside the bundle only when the download did not
                // leave a subscription.xml there; an existing file is kept.
                if (File.Exists(xmlPath) == false)
                {
                    File.WriteAllText(xmlPath, subscription);
                }

                // RemoveOldBundle runs after validation and linking, so those steps still see the
                // older folders and the preload files they copy from.
                ValidateFolder(clientId, preloadClientPath, preloadRevision);
                CreateSymbolicLinkToPreloadFolder(clientId);
                RemoveOldBundle(clientId, preloadRevision, latestWebAppConfig.Revision);
                NotifyFinishedEvent();
                TimeSettings.UpdateLastUpdateTime(clientId, DateTime.Now);
                LogUtil.Logger.Info("Updating offline resource finished, Revision: " + latestWebAppConfig.Revision);
            }
        }

        /// <summary>
        /// Compares two revision names in the form yyyyMMdd-HHmm as times and returns true when the
        /// first is equal to or later than the second. A null, empty or malformed value on either
        /// side makes ParseExact throw, which is logged and gives false, read by callers as first
        /// is not newer.
        /// </summary>
        public static bool IsFirstRevisionHigher(string sourceRevision, string targetRevision)
        {
            try
            {
                var sourceDate = DateTime.ParseExact(sourceRevision, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                var targetDate = DateTime.ParseExact(targetRevision, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                return sourceDate >= targetDate;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while get revision. Exception: {e}");
                return false;
            }
        }

        /// <summary>
        /// Returns the newest revision-named direct subfolder of clientPath and reports its name
        /// through preloadRevision; both are null when the folder is missing or holds no such
        /// subfolder.
        /// </summary>
        public static String GetLatestRevisionFolder(String clientPath, out string preloadRevision)
        {
            preloadRevision = null;
            if (Directory.Exists(clientPath) == false)
            {
                return null;
            }
            // The wildcard narrows the listing, and TryParseExact then keeps only names in exactly
            // that format, so ParseExact in the sort cannot fail.
            var folders = (new DirectoryInfo(clientPath).GetDirectories("????????-????", SearchOption.TopDirectoryOnly)
                .Where(it =>
                {
                    DateTime revision;
                    return DateTime.TryParseExact(it.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out revision);
                })
                .OrderByDescending(p => DateTime.ParseExact(p.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture)))
                .ToArray();
            if (folders.Length > 0)
            {
                var result = folders[0].FullName;
                preloadRevision = folders[0].Name;
                return result;
            }

            return null;
        }

        /// <summary>
        /// Creates a directory link under PreloadBasePath, named after the newest downloaded
        /// revision and pointing at that download folder. Every failure is logged and swallowed; a
        /// missing client download folder throws from GetNewestLocalFolder and ends in the same
        /// catch.
        /// </summary>
        private static void CreateSymbolicLinkToPreloadFolder(string clientId)
        {
            try
            {
                var newestFolderInfo = GetNewestLocalFolder(clientId);
                if (newestFolderInfo == null)
                    return;
                Kernel32.CreateSymbolicLink(Path.Combine(UpdateConfig.PreloadBasePath, newestFolderInfo.Name),
                    newestFolderInfo.FullName,
                    Kernel32.SymbolicLinkType.SYMBOLIC_LINK_FLAG_DIRECTORY);
                // Success is judged from the last Win32 error code after the call.
                var error = Kernel32.GetLastError();
                if (error.Succeeded == false)
                {
                    LogUtil.Logger.Warn($"Failed to Create Symbolic Link: {error}");
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Exception while create Symbolic Link. Exception: {e}");
            }
            
        }

        /// <summary>
        /// Same selection as GetLatestRevisionFolder but over the client's download folder,
        /// returning the DirectoryInfo or null; it does not check whether the folder is valid.
        /// </summary>
        private static DirectoryInfo GetNewestLocalFolder(string clientId)
        {
            return new DirectoryInfo(UpdateConfig.LocalDownloadBasePath + "/" + clientId)
                .GetDirectories("????????-????")
                .Where(it =>
                {
                    DateTime revision;
                    return DateTime.TryParseExact(it.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out revision);
                })
                .OrderByDescending(p => DateTime.ParseExact(p.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture))
                .FirstOrDefault();
        }

        /// <summary>
        /// Updates are allowed everywhere except on internal hosts whose registry switch turns them
        /// off.
        /// </summary>
        private static bool ShouldUpdate()
        {
            if (CvHelper.IsInternalHost() && IsUpdateDisabled())
            {
                return false;
            }
            return true;
        }

        private static bool IsUpdateDisabled()
        {
            try
            {
                string value = Registry.GetValue(VantageCoreAddinSettings, "WebAppOfflineUpdate", null) as string;
                if (value == null)
                {
                    return false;
                }
                // bool.Parse ignores case, so "false" in any casing disables updates; a missing,
                // non-string or unparsable value, or a registry error, leaves updates enabled.
                return !bool.Parse(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks at the newest revision-named subfolder inside the preload folder; when it is at
        /// least as new as the subscription, it is copied into the download area under its revision
        /// and true stops the update.
        /// </summary>
        private static bool IsLegacyPreloadRevisionHigher(string clientId, String sourcePreloadFolderPath, WebAppConfig config)
        {
            if (Directory.Exists(sourcePreloadFolderPath))
            {
                var preloadFolder = GetLatestRevisionFolder(sourcePreloadFolderPath, out var preloadRevision);
                if (string.IsNullOrEmpty(preloadFolder) == false && IsFirstRevisionHigher(preloadRevision, config.Revision))
                {
                    CreatePreloadFolderIfNoUpdate(preloadFolder,
                        preloadRevision, clientId);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the whole preload client folder, after WebAppValidator.ReleaseLockedFolder,
        /// unless its revision is at least as new as the one in the offline folder's
        /// offlineRevision.txt or the fallback GetOfflineRevision returns. A null or malformed
        /// preload revision therefore always leads to deletion, and a failed delete throws out of
        /// PerformWebAppUpdate.
        /// </summary>
        private static void DeletePreloadFolderIfNeeded(string clientId, string preloadRevision)
        {
            var offlineRevision = GetOfflineRevision(OfflineFolderHelper.GetForClient(clientId));

            if (!IsFirstRevisionHigher(preloadRevision, offlineRevision))
            {
                var di = new DirectoryInfo(UpdateConfig.PreloadBasePath + "/" + clientId);
                WebAppValidator.ReleaseLockedFolder(di);
                di.Delete(true);
            }
        }

        /// <summary>
        /// Makes sure the client's download area holds a valid bundle. If it has no files at any
        /// depth, the preload folder is copied in under its revision. Otherwise the newest revision
        /// folder is topped up with preload zips and validated, and an invalid one is deleted and
        /// replaced from the preload. Any exception ends in one error log and is not rethrown.
        /// </summary>
        private static void ValidateFolder(string clientId, String sourcePreloadFolderPath, String preloadRevision)
        {
            try
            {
                var localClientPath = UpdateConfig.LocalDownloadBasePath + "/" + clientId;
                if (SystemSecureFolder.CreateFolder(localClientPath) == false)
                    LogUtil.Logger.Error("Failed to create folder:" + UpdateConfig.LocalDownloadBasePath + "/" + clientId + ".");

                if (Directory.GetFiles(localClientPath, "*", SearchOption.AllDirectories).Length == 0)
                {
                    if (Directory.Exists(sourcePreloadFolderPath))
                    {
                        CreatePreloadFolderIfNoUpdate(sourcePreloadFolderPath,
                            preloadRevision, clientId);
                        LogUtil.Logger.Info("Create Preload Folder if no Update.");
                    }

                    return;
                }

                var latestFolder = GetLatestRevisionFolder(localClientPath, out var targetRevision);
                CopyPreloadFile(sourcePreloadFolderPath, latestFolder, preloadRevision, targetRevision);
                if (WebAppValidator.ValidateWebAppFolder(latestFolder, clientId) == false)
                {
                    // The delete comes first because CreatePreloadFolderIfNoUpdate skips a target
                    // that already exists; when the invalid folder has the preload's revision
                    // name, it can only be recreated once removed.
                    Directory.Delete(latestFolder, true);
                    CreatePreloadFolderIfNoUpdate(sourcePreloadFolderPath, preloadRevision, clientId);
                    LogUtil.Logger.Warn("folder:" + latestFolder + " is invalidated.");
                }
            }
            catch
            {
                LogUtil.Logger.Error("Failed to create Preload folder in " + UpdateConfig.LocalDownloadBasePath + ".");
            }
        }

        /// <summary>
        /// Copies only top-level .zip files, matched by file name. If the preload is older than the
        /// target, or either revision does not parse, only missing zips are added, without
        /// overwrite; otherwise every preload zip overwrites its namesake. Example: target holds
        /// a.zip and b.zip, preload holds b.zip and c.zip; an older preload adds c.zip only, while
        /// an equal or newer one copies over b.zip and adds c.zip. Errors are logged and swallowed.
        /// </summary>
        private static void CopyPreloadFile(string sourceFolder, string targetFolder, string preloadRevision,
            string targetRevision)
        {
            try
            {
                if (Directory.Exists(sourceFolder) == false)
                {
                    return;
                }
                var srcFilesDic = Directory.GetFiles(sourceFolder, "*.zip").ToDictionary(Path.GetFileName);
                var targetFilesDic = Directory.GetFiles(targetFolder, "*.zip").ToDictionary(Path.GetFileName);

                if (IsFirstRevisionHigher(preloadRevision, targetRevision) == false)
                {
                    foreach (var file in srcFilesDic.Where(file => targetFilesDic.ContainsKey(file.Key) == false))
                    {
                        File.Copy(file.Value, Path.Combine(targetFolder, file.Key), false);
                    }
                    return;
                }
                foreach (var file in srcFilesDic)
                {
                    File.Copy(file.Value, Path.Combine(targetFolder, file.Key), true);
                }
            }
            catch
            {
                LogUtil.Logger.Error("Can not copy preload file from folder:" + sourceFolder);
            }
        }

        /// <summary>
        /// Copies the preload folder into the download area as
        /// LocalDownloadBasePath/clientId/preloadRevision, then validates the copy and deletes it
        /// again if it is invalid.
        /// </summary>
        private static void CreatePreloadFolderIfNoUpdate(String sourcePreloadFolderPath, String preloadRevision,
            string clientId)
        {
            var targetPreloadFolderPath = Path.Combine(UpdateConfig.LocalDownloadBasePath + "/" + clientId,
                preloadRevision);
            // An existing target is left as it is and is not revalidated here.
            if (Directory.Exists(targetPreloadFolderPath))
            {
                return;
            }

            if (SystemSecureFolder.CreateFolder(targetPreloadFolderPath) == false)
            {
                LogUtil.Logger.Error("Failed to create folder:" + targetPreloadFolderPath + ".");
                return;
            }

            // Only top-level files are copied, overwriting; subfolders of the preload folder are
            // not.
            foreach (var sourcePath in Directory.GetFiles(sourcePreloadFolderPath))
            {
                var fileName = Path.GetFileName(sourcePath);
                var targetFilePath = Path.Combine(targetPreloadFolderPath, fileName);
                File.Copy(sourcePath, targetFilePath, true);
            }

            if (WebAppValidator.ValidateWebAppFolder(targetPreloadFolderPath, clientId) == false)
            {
                Directory.Delete(targetPreloadFolderPath, true);
            }
        }

        /// <summary>
        /// False when there are no apps, or the highest local copy from GetHighestDirectory is at
        /// least as new as the subscription, or that copy already holds every app file with a
        /// matching hash; true otherwise. A malformed configRevision makes ParseExact throw to the
        /// caller.
        /// </summary>
        private static bool ShouldUpdate(string clientId, string configRevision, List<AppComponent> apps)
        {
            if (apps?.Any() != true)
            {
                return false;
            }

            var localDir = GetHighestDirectory(clientId);
            var revision = DateTime.ParseExact(configRevision, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
            if (localDir.Item2 >= revision)
            {
                LogUtil.Logger.Info("Local directory's revision is higher, no need to download!");
                return false;
            }
            else
            {
                if (FolderContainsAllApps(localDir.Item1, apps))
                {
                    LogUtil.Logger.Info("local dir contains all apps, should not update");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the newer of two candidates: the client's offline folder, with its revision from
        /// offlineRevision.txt or the fallback, and the newest valid downloaded folder. The result
        /// is returned as path and parsed revision, and a tie goes to the offline folder. A
        /// revision text not in yyyyMMdd-HHmm form throws.
        /// </summary>
        private static Tuple<string, DateTime> GetHighestDirectory(string clientId)
        {
            // Only this lookup substitutes "consumer" for a null client id; the download path
            // below uses clientId as given.
            var preloadOfflineFolder = OfflineFolderHelper.GetForClient(clientId ?? "consumer");
            var preloadFolderRevision =
                DateTime.ParseExact(GetOfflineRevision(preloadOfflineFolder), "yyyyMMdd-HHmm",
                    CultureInfo.InvariantCulture);
            var downloadedOffline = WebAppValidator.GetLatestValidWebAppForClient(UpdateConfig.LocalDownloadBasePath + "/" + clientId);
            if (downloadedOffline == null)
                return new Tuple<string, DateTime>(preloadOfflineFolder, preloadFolderRevision);
            var di = new DirectoryInfo(downloadedOffline);
            var downloadFolderRevision =
                DateTime.ParseExact(di.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
            if (preloadFolderRevision >= downloadFolderRevision) 
                return new Tuple<string, DateTime>(preloadOfflineFolder, preloadFolderRevision);
            else
                return new Tuple<string, DateTime>(di.FullName, downloadFolderRevision);
        }

        /// <summary>
        /// Returns the trimmed text of offlineRevision.txt without checking its format, or a fixed
        /// fallback revision string when the file is absent.
        /// </summary>
        private static string GetOfflineRevision(string offlineFolderPath)
        {
            var result = "20230817-1120";//设置一个默认值
            string revisionPath = Path.Combine(offlineFolderPath, "offlineRevision.txt");
            if (File.Exists(revisionPath))
            {
                result = File.ReadAllText(revisionPath).Trim();
            }
            return result;
        }

        /// <summary>
        /// True only when every listed app file exists directly in folderPath and its hash matches
        /// the subscription hash; the first miss returns false, and an empty list returns true.
        /// </summary>
        private static bool FolderContainsAllApps(string folderPath, List<AppComponent> apps)
        {
            foreach (var app in apps)
            {
                var fullName = folderPath + @"\" + app.FileName;
                if (File.Exists(fullName) == false)
                {
                    //目录下没有这个文件
                    return false;
                }

                if (CvHelper.CheckFileHash(fullName, app.Hash) == false)
                {
                    //文件hash与subscription中的hash码不一致
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Creation is serialized per client name through StringLocker, so concurrent first calls
        /// for one client get the same event.
        /// </summary>
        private static AutoResetEvent GetAutoResetEvent(string clientName)
        {
            lock (StringLocker.GetLockObject(clientName))
            {
                AutoResetEvent autoResetEvent;
                if (EventDict.TryGetValue(clientName, out autoResetEvent))
                {
                    return autoResetEvent;
                }

                // Created signaled so the first update for a client can take it at once.
                var result = new AutoResetEvent(true);
                EventDict.TryAdd(clientName, result);
                return EventDict[clientName];
            }
        }

        /// <summary>
        /// Fires a custom event named readyForRefreshUI once an update has finished.
        /// </summary>
        private static void NotifyFinishedEvent()
        {
            var eventArgs = new Event() {Name = "readyForRefreshUI"};
            EventHelper.FireCustomEvent(eventArgs);
        }

        /// <summary>
        /// Pruning after a finished update; any exception is logged and does not fail the update.
        /// </summary>
        private static void RemoveOldBundle(string clientId, string preloadRevision, string otaRevision)
        {
            try
            {
                // With a blank client id the per-client paths resolve to the base folders
                // themselves, so only a non-blank id also clears revision folders and zips lying
                // directly in the base folders.
                if (string.IsNullOrWhiteSpace(clientId) == false)
                {
                    RemoveLegacyFolders(UpdateConfig.LocalDownloadBasePath);
                    RemoveLegacyFolders(UpdateConfig.PreloadBasePath);
                }

                RemoveUnusedFolder(preloadRevision, otaRevision, clientId);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("failed to remove older offline folder, error:" + e.Message);
            }
        }

        /// <summary>
        /// Keeps a single revision in both the client's download and preload folders: the
        /// subscription revision, or the preload one when it is equal or newer. Example: with an
        /// older preload, every subfolder not named after the subscription revision is deleted from
        /// both places.
        /// </summary>
        private static void RemoveUnusedFolder(string preloadRevision, string otaRevision, string clientId)
        {
            var localDownloadFolder = new DirectoryInfo(UpdateConfig.LocalDownloadBasePath + "/" + clientId);
            var preloadDownloadFolder = new DirectoryInfo(UpdateConfig.PreloadBasePath + "/" + clientId);

            var targetRevision = otaRevision;
            if(IsFirstRevisionHigher(preloadRevision, otaRevision))
            {
                targetRevision = preloadRevision;
            }

            RemoveFolder(localDownloadFolder, targetRevision);
            RemoveFolder(preloadDownloadFolder, targetRevision);
        }

        /// <summary>
        /// Deletes ConfigCache.json and every subfolder except targetRevision; a failure on one
        /// folder is logged and the loop goes on. A missing removeDir throws from GetDirectories up
        /// to RemoveOldBundle.
        /// </summary>
        private static void RemoveFolder(DirectoryInfo removeDir, string targetRevision)
        {
            var localCacheFile = $"{removeDir}/ConfigCache.json";
            if (File.Exists(localCacheFile))
            {
                File.Delete(localCacheFile);
            }
            foreach (var dInfo in removeDir.GetDirectories())
            {
                try
                {
                    if (dInfo.Name == targetRevision)
                    {
                        continue;
                    }
                    WebAppValidator.ReleaseLockedFolder(dInfo);
                    // The same-named entry under PreloadBasePath, where
                    // CreateSymbolicLinkToPreloadFolder makes its links, is removed before the
                    // folder it may point at.
                    RemoveSymbolLinkFolder(dInfo.Name);
                    dInfo.Delete(true);
                    LogUtil.Logger.Trace("delete unused subscription: " + dInfo.Name);
                }
                catch (Exception ex)
                {
                    LogUtil.Logger.Error("delete unused subscription failed, error: " + ex.Message +
                                         ", subscription: " + dInfo.FullName);
                }
            }
        }

        private static void RemoveSymbolLinkFolder(string revision)
        {
            string path = Path.Combine(UpdateConfig.PreloadBasePath, revision);
            if(Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// Only subfolders named as revisions are removed, so per-client folders survive. Links are
        /// kept: the revision link CreateSymbolicLinkToPreloadFolder has just made lies here too.
        /// </summary>
        private static void RemoveLegacyFolders(string removeDir)
        {
            // A failure anywhere stops the whole pass with one error log.
            try
            {
                var di = new DirectoryInfo(removeDir);
                var localCacheFile = $"{removeDir}" + "/ConfigCache.json";
                if (File.Exists(localCacheFile))
                {
                    File.Delete(localCacheFile);
                }
                foreach (var dirs in di.GetDirectories())
                {
                    DateTime revision;
                    if (!dirs.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                        DateTime.TryParseExact(dirs.Name, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out revision))
                    {
                        WebAppValidator.ReleaseLockedFolder(dirs);
                        dirs.Delete(true);
                    }
                }
                // Zip files lying directly in the base folder are removed as well.
                foreach (var file in di.GetFiles("*.zip"))
                {
                    file.Delete();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("failed to remove older offline folder, error:" + ex.Message);
            }
        }
    }
}
