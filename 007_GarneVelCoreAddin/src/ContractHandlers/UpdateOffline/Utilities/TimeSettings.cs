/*
 * Stores per-client launch and update times in local-machine add-in settings, under keys of the
 * form clientId_LastLaunchTime and clientId_LastUpdateTime. Values are written with their UTC
 * offset and read back with DateTime.Parse. A null clientId gives keys that start with an
 * underscore.
 */
using Evritra.VantageService.Utilities;
using System;
using Evritra.VantageService.Utilities.Addin;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities
{
    public class TimeSettings
    {
        private const string LastLaunchTime = "LastLaunchTime";
        private const string LastUpdateTime = "LastUpdateTime";
        /// <summary>
        /// The zzz offset lets DateTime.Parse restore the same moment when reading, converted to
        /// local time.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-ddTHH:mm:sszzz";

        /// <summary>
        /// Returns the settings store's write result, or false if the write throws.
        /// </summary>
        public static bool UpdateLastLaunchTime(string clientId, DateTime launchTime)
        {
            try
            {
                return AddinSetting.LocalMachine.Write(clientId + "_" + LastLaunchTime, launchTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SaveLaunchTime. ErrMsg: {e.Message}");
            }
            return false;
        }

        public static bool UpdateLastUpdateTime(string clientId, DateTime updateTime)
        {
            try
            {
                return AddinSetting.LocalMachine.Write(clientId + "_" + LastUpdateTime, updateTime.ToString(TimeFormat));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SaveUpdateTime. ErrMsg: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// A missing or unparsable value returns DateTime.MinValue, which UpdateScheduler treats as
        /// a launch or update that never happened.
        /// </summary>
        public static DateTime ReadLastLaunchTime(string clientId)
        {
            try
            {
                return DateTime.Parse(AddinSetting.LocalMachine.Read(clientId + "_" + LastLaunchTime));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SaveLaunchTime. ErrMsg: {e.Message}");
            }
            return DateTime.MinValue;
        }

        public static DateTime ReadLastUpdateTime(string clientId)
        {
            try
            {
                return DateTime.Parse(AddinSetting.LocalMachine.Read(clientId + "_" + LastUpdateTime));
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while SaveUpdateTime. ErrMsg: {e.Message}");
            }
            return DateTime.MinValue;
        }
    }
}
