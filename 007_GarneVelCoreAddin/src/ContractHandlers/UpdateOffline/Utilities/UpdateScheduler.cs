/*
 * Runs the scheduled web-app update. Trigger reads the client list from cloud settings and updates
 * each client whose filter evaluates true. When the list is unavailable, it runs one update with a
 * null client id. TriggerUpdate first validates all downloaded folders, then asks UpdateManager to
 * update only high-level app groups.
 */
using Evritra.VantageService.Utilities;
using System;
using Evritra.VantageService.Utilities.Addin;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using Newtonsoft.Json;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class UpdateScheduler
    {
        public static void Trigger()
        {
            var clients = GetClientsCloudSettings();
            if (clients != null)
            {
                foreach (var client in clients)
                {
                    // An exception for one client is logged and the loop moves on to the next
                    // client.
                    try
                    {
                        if (FilterAble.EvaluateFilter(SerializeUtil.SerializeUtil.ToJson(client.Filter)))
                        {
                            TriggerUpdate(client.Id.ToLowerInvariant());
                        }
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Error("Exception while checking app installation. ErrMsg: " + e.Message);
                    }
                }
            }
            else
            {
                TriggerUpdate(null);
            }
        }

        public static ClientInfo[] GetClientsCloudSettings()
        {
            try
            {
                if (AddinEnvironment.CloudSettings.TryGetValue("SupportedClients", out string clients))
                {
                    return JsonConvert.DeserializeObject<ClientInfo[]>(clients);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return null;
        }

        private static void TriggerUpdate(string clientId)
        {
            try
            {
                DateTime lastLaunchTime = TimeSettings.ReadLastLaunchTime(clientId);
                DateTime lastUpdateTime = TimeSettings.ReadLastUpdateTime(clientId);
                DateTime currentTime = DateTime.Now;
                // An update runs when the client launched within the last 7 days, or when the last
                // update is at least 60 days old. For a client that never launched,
                // ReadLastLaunchTime gives MinValue, so only the 60-day test applies, and with no
                // update recorded it passes. A client launched 10 days ago and updated 20 days ago
                // is skipped.
                if (currentTime <= lastLaunchTime.AddDays(7) || currentTime >= lastUpdateTime.AddDays(60))
                {
                    // Folders are validated, and their files kept open, before the update starts.
                    WebAppValidator.ValidateAllFoldersForInstalledClients();
                    UpdateManager.PerformWebAppUpdate(clientId, (AppGroup appGroup) => {
                        return appGroup.Level == AppGroup.UpdateLevel.High;
                    });
                    LogUtil.Logger.Info("Update by Schedule task trigger.");

                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while TriggerScheduleCheck. ErrMsg: " + e.Message);
            }
        }
    }
}
