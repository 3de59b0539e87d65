/*
 * Reads and writes the signed-in user's add-in settings, catching any exception, logging it with
 * the key, and answering a fallback of null or false instead of throwing.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;

namespace GarneVel.Utilities
{
    /// <summary>The app's settings of the signed-in user, in the service's per-user add-in settings.</summary>
    public static class AddinSettingHelper
    {
        public static string ReadCurrentUser(string key)
        {
            try
            {
                return AddinSetting.CurrentUser.Read(key);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("read " + key + " failed: error: " + e.Message);
            }
            // Callers cannot tell a failed read from a Read that answered null.
            return null;
        }

        public static bool WriteCurrentUser(string key, string value)
        {
            try
            {
                return AddinSetting.CurrentUser.Write(key, value);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("write " + key + " failed: error: " + e.Message);
            }
            // Callers cannot tell an exception from a Write that answered false.
            return false;
        }
    }
}
