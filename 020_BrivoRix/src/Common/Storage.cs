/*
 * Stores each adaptive mode's config, state and metrics as JSON strings in the current user's
 * add-in settings, under keys built from the mode name. The Aware-enabled flag is kept in the
 * machine-wide settings instead. StorageUtil holds the key naming and the Newtonsoft serialisation
 * used in both directions.
 */
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System;

namespace BrivoRix.Common
{
    public class Storage : IStorage
    {
        public bool GetConfig<T>(AdaptiveMode modesEnum, out T value)
        {
            value = default(T);
            try
            {
                // Returns false with a default value when the key is empty or missing; malformed
                // JSON is logged and also returns false.
                return StorageUtil.DeserializeConfig(
                    AddinSetting.CurrentUser.Read(StorageUtil.GetConfigKey(modesEnum)),
                    out value);
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at parsing storage data:{e.Message}");
                return false;
            }
        }

        public bool GetMetrics<T>(AdaptiveMode modesEnum, out T value)
        {
            value = default(T);
            try
            {
                return StorageUtil.DeserializeConfig(
                    AddinSetting.CurrentUser.Read(StorageUtil.GetMetricKey(modesEnum)),
                    out value);
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at parsing metrics storage data:{e.Message}");
                return false;
            }
        }

        public bool GetState(AdaptiveMode modesEnum)
        {
            // No exception handling here: unreadable JSON propagates, while a missing value yields
            // false.
            StorageUtil.DeserializeConfig(
                AddinSetting.CurrentUser.Read(StorageUtil.GetStatusKey(modesEnum)),
                out bool state);
            return state;
        }

        public bool GetAwareEnbale()
        {
            // Any non-empty value counts as enabled; SetAwareEnbale writes "true".
            return !string.IsNullOrEmpty(AddinSetting.LocalMachine.Read(StorageUtil.GetAwareEnableKey()));
        }

        public void SetConfig<T>(AdaptiveMode modesEnum, T value)
        {
            try
            {
                if (StorageUtil.SerializeConfig<T>(value, out var config))
                {
                    AddinSetting.CurrentUser.Write(StorageUtil.GetConfigKey(modesEnum), config);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at storage config: {e.Message}");
            }
        }

        public void SetMetrics<T>(AdaptiveMode modesEnum, T value)
        {
            try
            {
                if (StorageUtil.SerializeConfig<T>(value, out var config))
                {
                    AddinSetting.CurrentUser.Write(StorageUtil.GetMetricKey(modesEnum), config);
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Exception at storage metric: {e.Message}");
            }
        }

        public void SetState(AdaptiveMode modesEnum, bool value)
        {
            // Works like SetConfig but without a try block, so write errors propagate.
            if (StorageUtil.SerializeConfig<bool>(value, out var config))
            {
                AddinSetting.CurrentUser.Write(StorageUtil.GetStatusKey(modesEnum), config);
            }
        }

        public void SetAwareEnbale()
        {
            AddinSetting.LocalMachine.Write(StorageUtil.GetAwareEnableKey(), "true");
        }
    }

    public class StorageUtil
    {
        public static bool SerializeConfig<T>(T value, out string config)
        {
            // Null gives no config and false; callers then skip the write, so the previously
            // stored value remains.
            if (value == null)
            {
                config = null;
                return false;
            }

            config = JsonConvert.SerializeObject(value);
            return true;
        }

        public static bool DeserializeConfig<T>(string config, out T value)
        {
            if (string.IsNullOrEmpty(config))
            {
                // Empty or null text gives default(T) and false.
                value = default(T);
                return false;
            }
            // Text that does not match T throws here; GetConfig and GetMetrics catch it, GetState
            // does not.
            value = JsonConvert.DeserializeObject<T>(config);
            return true;
        }

        public static string GetConfigKey(AdaptiveMode modesEnum)
        {
            // Uses the enum name, e.g. Eco gives "Eco.Settings" and All gives "All.Settings".
            return $"{modesEnum}.Settings";
        }

        public static string GetStatusKey(AdaptiveMode modesEnum)
        {
            return $"{modesEnum}.Status";
        }

        public static string GetMetricKey(AdaptiveMode modesEnum)
        {
            return $"{modesEnum}.Metrics";
        }

        public static string GetAwareEnableKey()
        {
            return "Modes.AwareEnable";
        }
    }
}
