/*
 * Reports whether a client's web app needs refreshing. NotifyWebAppStatusHandle records the folder
 * the web app says it is using in a static field shared by all clients. Handle checks that folder
 * with RefreshHelper.NeedRefresh unless the request payload names a folder itself, and sends the
 * answer back as JSON with a single result flag.
 */
using System;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    class StatusManagerCommand
    {
        /// <summary>
        /// Last folder reported by NotifyWebAppStatusHandle; null until the first notification, and
        /// overwritten by each later one whatever the client.
        /// </summary>
        private static string _currentUsingFolder;
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            try
            {
                var clientId = UpdateOfflineCommand.GetLowerClientId(req);
                var currentFolder = _currentUsingFolder;
                if (!string.IsNullOrWhiteSpace(req.Payload))
                {
                    // A non-blank payload takes precedence and is lowercased, whereas the stored
                    // notification value is used as received.
                    currentFolder = req.Payload.ToLowerInvariant();
                }
                var result = RefreshHelper.NeedRefresh(clientId, currentFolder);
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Payload = new { result }.ToJson() };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"CheckStatusCommand, error: {ex.Message}");
                // Failure still returns a JSON body with result false, so the caller can parse the
                // payload either way.
                return new Response { ErrorCode = 498, ErrorDesc = "Failed", Payload = new { result = false }.ToJson() };
            }
        }

        public static Response NotifyWebAppStatusHandle(string payload, Action<Response> progressCallback)
        {
            try
            {
                var webAppStatus = Serialization<NotifyWebAppStatusArgs>.FromJson(payload);
                _currentUsingFolder = webAppStatus.LatestPreloadFolder; 
                return new Response { ErrorCode = 0, ErrorDesc = "Succeed" };
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"NotifyWebAppStatusCommand: payload: {payload}, error: {ex.Message}");
                return new Response { ErrorCode = 498, ErrorDesc = "Failed" };
            }
        }
    }
}
