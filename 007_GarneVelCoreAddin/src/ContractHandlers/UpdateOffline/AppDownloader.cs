/*
 * Builds a local folder of app packages for one client. An existing folder that passes validation
 * is left alone, and one that fails validation is deleted. Otherwise each package is assembled in
 * a sibling temp folder and moved into place only after every app has succeeded. Each package is
 * taken from the first source that works: a file already present with the right hash, a
 * hash-matching copy found under the client's offline folder or the shared download folder, or an
 * HTTP download from the client's fetch server or the default base address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.FileSystemUtil;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class AppDownloader
    {

        /// <summary>
        /// Default package root, used when the client has no fetch server configured.
        /// </summary>
        private static string _packageBaseUrl = "https://downloads.vendor.example/enm/vantage30/packages/apps/";
        public static bool DownloadApps(string clientId, string destFolder, List<AppComponent> validApps)
        {
            // A null or empty list fails before any folder is touched.
            if (!validApps?.Any() ?? true)
            {
                LogUtil.Logger.Error("Filed to download apps: No validate apps!");
                return false;
            }


            if (Directory.Exists(destFolder) &&
                WebAppValidator.ValidateWebAppFolder(destFolder, clientId))
            {
                LogUtil.Logger.Info($"{destFolder} is the same update locally, no need to update repeatedly!");
                return true;
            }

            // An invalid folder is removed so that the later move into destFolder does not collide
            // with it.
            if (Directory.Exists(destFolder) &&
                !WebAppValidator.ValidateWebAppFolder(destFolder, clientId))
            {
                Directory.Delete(destFolder, true);
                LogUtil.Logger.Warn($"folder:{destFolder} is invalidate.");
            }

            // Example: "D:\Apps\Client1\" becomes "D:\Apps\Client1_temp"; trailing slashes are
            // trimmed so the suffix is appended to the folder name rather than placed inside it.
            var tempFolder = destFolder.TrimEnd("\\/".ToCharArray()) + "_temp";
            if (!SystemSecureFolder.CreateFolder(tempFolder))
            {
                LogUtil.Logger.Error($"failed to create Preload tempFolder: {tempFolder}");
                return false;
            }

            // On the first failure the method returns and the temp folder is kept, so a later run
            // skips the files it already holds with a matching hash.
            foreach (var app in validApps)
            {
                if (!DownloadApp(clientId, app, tempFolder))
                {
                    LogUtil.Logger.Error($"failed to download app: {app.Name}");
                    return false;
                }
            }

            // This step has no catch, so a failed move throws to the caller.
            Directory.Move(tempFolder, destFolder);
            return true;
        }

        /// <summary>
        /// Settings are keyed by lower-cased id, so clientName only matches when it is already
        /// lower case; duplicate ids would make ToDictionary throw.
        /// </summary>
        public static string GetFetchServer(string clientName)
        {
            var clientsSettings = UpdateScheduler.GetClientsCloudSettings()
                .ToDictionary(it => it.Id.ToLowerInvariant());
            if (clientsSettings?.ContainsKey(clientName) != true)
            {
                return null;
            }

            return clientsSettings[clientName].FetchServer;
        }
        
        private static bool DownloadApp(string clientId, AppComponent app, string tempFolder)
        {
            try
            {
                var savePath = Path.Combine(tempFolder, app.FileName);

                if (CvHelper.CheckFileHash(savePath, app.Hash))
                {
                    return true;
                }
                
                // The client's offline folder is searched before the shared download base path;
                // both searches recurse into subfolders and need a matching hash.
                if (CopyFromExistedApp(app, savePath, OfflineFolderHelper.GetForClient(clientId)) ||
                    CopyFromExistedApp(app, savePath, UpdateConfig.LocalDownloadBasePath))
                {
                    return true;
                }

                var packageBaseUrl = _packageBaseUrl;
                var fetchServer= GetFetchServer(clientId);
                if (fetchServer != null)
                {
                    // The client's fetch server is used for this client's download only; clients
                    // without one keep the default base URL.
                    packageBaseUrl = fetchServer + "/enm/vantage30/packages/apps/";
                }
                
                // Example: fetch server S, client c1, app "maps" at version 1.2 gives
                // S/enm/vantage30/packages/apps/c1/maps-app-1.2.zip, and the download is checked
                // against app.Hash.
                return HttpHelper.Download($"{packageBaseUrl}{clientId}/{app.Name}-app-{app.Version}.zip", savePath,
                    app.Hash);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"Failed download app :{app}, error:{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Copies the first file with the app's file name whose hash matches; a null or empty
        /// search path gives false without searching.
        /// </summary>
        private static bool CopyFromExistedApp(AppComponent app, string savePath, string searchPath)
        {
            if (string.IsNullOrEmpty(searchPath))
            {
                return false;
            }
            var files = Directory.GetFiles(
                searchPath, 
                app.FileName, 
                searchOption: SearchOption.AllDirectories);
            foreach (var file in files)
            {
                if (CvHelper.CheckFileHash(file, app.Hash))
                {
                    file.StreamingCopy(savePath);
                    return true;
                }
            }
            return false;
        }
    }
}
