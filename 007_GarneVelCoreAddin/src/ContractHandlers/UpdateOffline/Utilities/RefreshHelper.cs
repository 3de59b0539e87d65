/*
 * Decides whether a client page should switch content by comparing the folder in use with the
 * newest validated download folder. The offline folder shipped with the installed app is chosen
 * instead when its revision is at least as new.
 */
using System;
using System.Globalization;
using System.IO;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    class RefreshHelper
    {
        /// <summary>
        /// True only when both folder names are known and differ. An unknown current or latest
        /// folder, or any exception, gives false.
        /// </summary>
        public static bool NeedRefresh(string clientId, string currentUsingFolder)
        {
            try
            {
                string latestFolder = GetLatestFolder(clientId);
                //Refresh the page when the "currentUsingFolder" doesn't equal the latest folder.
                return currentUsingFolder != null && latestFolder != null && currentUsingFolder != latestFolder;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"failed to check if need refresh, Error: {e.Message}");
            }

            return false;
        }
        /// <summary>
        /// Compares the trimmed text of offlineRevision.txt in the client's offline folder with the
        /// timestamp in latestFolderName, both in yyyyMMdd-HHmm form; equal times count as higher.
        /// A missing folder or file, or text in another format, gives false.
        /// </summary>
        public static bool IsOfflineRevisionHigher(string clientId, string latestFolderName)
        {
            try
            {
                string offlineFolder = OfflineFolderHelper.GetForClient(clientId);
                if (string.IsNullOrEmpty(offlineFolder))
                {
                    return false;
                }
                // Read offlineRevision.txt
                var offlineRevisionFile = Path.Combine(offlineFolder, $"offlineRevision.txt");
                string offlineRevisionStr = File.ReadAllText(offlineRevisionFile).Trim();
                DateTime offlineRevision = DateTime.ParseExact(offlineRevisionStr, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                //Get the Latest folder's time
                DateTime latestFolderTime = DateTime.ParseExact(latestFolderName, "yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
                return offlineRevision >= latestFolderTime;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn($"Failed to get offline Revision, exception:{e.Message}.");
                return false;
            }
        }
        /// <summary>
        /// Returns a folder name, not a path: either offline or the name of the newest valid
        /// download folder. Validating through WebAppValidator keeps the chosen folder's files open
        /// until they are released.
        /// </summary>
        private static string GetLatestFolder(string clientId)
        {
            string clientFolder = WebAppValidator.GetLatestValidWebAppForClient(UpdateConfig.LocalDownloadBasePath + "/" + clientId);
            if (string.IsNullOrEmpty(clientFolder))
            {
                return null;
            }
            string latestFolderName = new DirectoryInfo(clientFolder).Name;
            //Update to offline
            if (IsOfflineRevisionHigher(clientId, latestFolderName))
            {
                return "offline";

            }
            return latestFolderName;
        }
    }
}
