/*
 * Wraps machine-level add-in settings so that callers never see exceptions. Each failure is logged
 * with its key and turned into a fixed fallback value.
 */
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using System;

namespace GarneVel.VirtualExpertAddin.Utils
{
    public static class AddinSettingHelper
    {
        public static bool Write(string key, string value)
        {
            try
            {
                return AddinSetting.LocalMachine.Write(key, value);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("write " + key + " failed: error: " + e.Message);
            }
            // Write and Clear return false on an exception; otherwise the underlying result is
            // passed through.
            return false;
        }
        public static bool Clear(string key)
        {
            try
            {
                return AddinSetting.LocalMachine.Delete(key);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("write " + key + " failed: error: " + e.Message);
            }
            return false;
        }
        public static string Read(string key)
        {
            try
            {
                return AddinSetting.LocalMachine.Read(key);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("read " + key + " failed, error: " + e.Message);
            }
            // A failed read gives an empty string rather than null. Callers that test with
            // string.IsNullOrEmpty therefore cannot tell an absent value from a read error.
            return string.Empty;
        }
    }
}
