/*
 * Answers a request for the folder the offline web app should load for a client. GetLatestFolder
 * prefers the newest valid downloaded revision, but falls back to the newest revision folder in
 * the preload area when nothing valid was downloaded or the preload revision is equal or newer.
 * Handle then drops the answer to null when RefreshHelper reports the offline revision as higher.
 */
using System;
using System.IO;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    class GetLatestFolderCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                var folder = GetLatestFolder(clientId);
                if (string.IsNullOrEmpty(folder) == false)
                {
                    // The folder's last path segment is its revision name, and that name is what
                    // the revision comparison takes.
                    var revision = new DirectoryInfo(folder).Name;
                    if (RefreshHelper.IsOfflineRevisionHigher(clientId, revision))
                        folder = null;
                }
                // A null payload still reports success, so callers must treat null as no usable
                // folder.
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = folder };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Failed to GetLatestValidatedFolder, error: " + ex.Message);
                return new Response { ErrorCode = 498, ErrorDesc = "Failed" };
            }
        }

        private static string GetLatestFolder(string clientId)
        {
            string currentReleaseFolder = null;
            string currentPreloadRevision = null;
            var preloadClientPath = UpdateConfig.PreloadBasePath + "/" + clientId;
            if (Directory.Exists(preloadClientPath))
            {
                currentReleaseFolder = UpdateManager.GetLatestRevisionFolder(preloadClientPath, out currentPreloadRevision);
            }

            var latestFolder = WebAppValidator.GetLatestValidWebAppForClient(UpdateConfig.LocalDownloadBasePath + "/" + clientId);
            // A null preload revision makes IsFirstRevisionHigher return false, so the downloaded
            // folder wins whenever one exists; equal revisions go to the preload copy, which may
            // itself be null.
            if (string.IsNullOrEmpty(latestFolder) || UpdateManager.IsFirstRevisionHigher(currentPreloadRevision, new DirectoryInfo(latestFolder).Name))
            {
                return currentReleaseFolder;
            }
            return latestFolder;
        }
    }
}
