/*
 * Handles an offline-update request: it records the client's launch time, runs
 * UpdateManager.PerformWebAppUpdate, and turns any exception into a failure response carrying the
 * exception's HResult and message. Outcomes such as "already updating..." or "No need to update!"
 * therefore reach the caller as errors. GetLowerClientId is also used by the other update commands
 * to obtain the client id that becomes a folder name.
 */
using System;
using System.IO;
using System.Reflection;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline
{
    public static class UpdateOfflineCommand
    {
        public static Response Handle(Request req, Action<Response> progressCallback)
        {
            Response response;
            try
            {
                string clientId = GetLowerClientId(req);
                TimeSettings.UpdateLastLaunchTime(clientId, DateTime.Now);
                UpdateManager.PerformWebAppUpdate(clientId);
                response = new Response
                {
                    ErrorCode = 0,
                    ErrorDesc = "Succeed",
                };
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while PerformWebAppUpdate,exception:" + e.Message + "!");
                response = new Response
                {
                    ErrorCode = e.HResult,
                    ErrorDesc = e.Message,
                };
            }

            return response;
        }

        public static string GetLowerClientId(Request req)
        {
            string clientId = null;
            try
            {
                var property = req.GetType().GetProperty("ClientId");
                if (property != null)
                {
                    // The id is read by reflection, so a request type without a ClientId property,
                    // or with a null value, yields null; errors here are only logged.
                    clientId = property.GetValue(req)?.ToString().ToLowerInvariant();
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("Exception while GetClientId,exception:" + e.Message + "!");
            }
            // The id becomes one path segment under the base folders, so ".", ".." or any invalid
            // file-name character is rejected. This throw is outside the try and reaches the
            // caller's catch, while an empty string passes.
            if (clientId != null && IsSingleFolderName(clientId) == false)
            {
                throw new ArgumentException("Invalid client id.");
            }
            return clientId;
        }

        private static bool IsSingleFolderName(string name)
        {
            return name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
}
