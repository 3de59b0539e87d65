/*
 * Keeps the current user's self-select settings (custom tags, segment, SMB role) in one
 * process-wide instance, reading them from the per-user add-in setting store and writing them back
 * there and into registry values. Reads and updates are serialized by one lock and run inside an
 * impersonation scope. Each read or update that ends with a non-null config announces it through a
 * named custom event with the config as JSON. An update fills its null fields from the cached
 * copy, so omitted fields are kept only once a read or an earlier update has filled the cache.
 */
using System;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.EventHub;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.SerializeUtil;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Evritra.VantageService.Utilities.RegistryUtil;

namespace GarneVel.CoreAddin.ContractHandlers.SelfSelectContract.SelfSelect
{
    public class SelfSelectAgent
    {
        private SelfSelectAgent()
        {
        }

        public static SelfSelectAgent GetInstance() => Instance;

        /// <summary>
        /// Returns true when the merge, the optional writes and the event all finish, and false
        /// when any of them throws; the exception is logged.
        /// </summary>
        public bool UpdateConfig(SelfSelectConfig configToUpdate)
        {
            try
            {
                lock (_locker)
                {
                    using (new ImpersonateHelper())
                    {
                        var currentConfig = GetMergedConfig(configToUpdate, _cachedConfig);
                        // Comparing the indented JSON of both objects skips every write when
                        // nothing changed, for example re-sending the cached values.
                        if (currentConfig.ToIntentedJson() != _cachedConfig?.ToIntentedJson())
                        {
                            // The setting store is written first; registry failures are swallowed
                            // inside SaveConfigToRegistry, so they do not stop the cache from
                            // being updated.
                            AddinSetting.CurrentUser.Write("SelfSelectConfig", currentConfig.ToIntentedJson());
                            SaveConfigToRegistry(currentConfig);
                            _cachedConfig = currentConfig;
                        }
                        // The event fires even when the values did not change, but not while the
                        // cache is still null.
                        FireSelfSelectChangeEvent(_cachedConfig);
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while UpdateConfig, " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Re-reads the store on every call and replaces the cache, so the cache is refreshed
        /// rather than served, and the change event fires on each successful read.
        /// </summary>
        public SelfSelectConfig GetConfig()
        {
            try
            {
                lock (_locker)
                {
                    using (new ImpersonateHelper())
                    {
                        var configStr = AddinSetting.CurrentUser.Read("SelfSelectConfig");
                        _cachedConfig = Serialization<SelfSelectConfig>.FromJson(configStr);
                        FireSelfSelectChangeEvent(_cachedConfig);
                    }

                    return _cachedConfig;
                }
            }
            catch (Exception ex)
            {
                // On any failure the cache is reset to an empty config whose fields are all null,
                // and that object is returned instead of null; the lock is taken again because the
                // exception has already released the first one.
                lock (_locker)
                {
                    _cachedConfig = new SelfSelectConfig();
                    LogUtil.Logger.Warn("Exception while GetConfig. ErrMsg: " + ex.Message);
                    return _cachedConfig;
                }
            }
        }

        /// <summary>
        /// Example: update {Segment="A"} with cache {Segment="B", SmbRole="R", CustomTags="T"}
        /// gives {Segment="A", SmbRole="R", CustomTags="T"}. An empty string is not null, so it
        /// replaces the cached value.
        /// </summary>
        private static SelfSelectConfig GetMergedConfig(SelfSelectConfig configToUpdate, SelfSelectConfig cachedConfig)
        {
            if (configToUpdate == null)
            {
                return cachedConfig;
            }
            // The caller's object is changed in place and becomes the new cache.
            var mergedConfig = configToUpdate;
            if (mergedConfig.CustomTags == null)
            {
                mergedConfig.CustomTags = cachedConfig?.CustomTags;
            }
            if (mergedConfig.SmbRole == null)
            {
                mergedConfig.SmbRole = cachedConfig?.SmbRole;
            }
            if (mergedConfig.Segment == null)
            {
                mergedConfig.Segment = cachedConfig?.Segment;
            }
            return mergedConfig;
        }

        private static void FireSelfSelectChangeEvent(SelfSelectConfig config)
        {
            if (config != null)
            {
                EventHelper.FireCustomEvent(new Event { Name = SelfSelectChanged, EventArgs = config.ToJson() });
            }
        }

        private void SaveConfigToRegistry(SelfSelectConfig config)
        {
            try
            {
                var profilePath = "HKEY_CURRENT_USER\\Software\\WOW6432Node\\Evritra\\VantageService";
                var segmentItemName = "Segment";
                var smbRoleItemName = "SMBRole";
                var customTagsItemName = "CustomTags";
                // Null fields are written as empty strings, so every update rewrites all three
                // values under the fixed per-user key.
                _registryHelper.WriteValue(profilePath, segmentItemName, config.Segment ?? string.Empty, false, RegistryValueType.String);
                _registryHelper.WriteValue(profilePath, smbRoleItemName, config.SmbRole ?? string.Empty, false, RegistryValueType.String);
                _registryHelper.WriteValue(profilePath, customTagsItemName, config.CustomTags ?? string.Empty, false, RegistryValueType.String);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("Exception while SaveConfigToRegistry. ErrMsg: " + ex.Message);
            }
        }

        private const string SelfSelectChanged = "SelfSelectChanged";

        /// <summary>
        /// Created eagerly when the type is first used; every call to GetInstance returns this
        /// object.
        /// </summary>
        private static readonly SelfSelectAgent Instance = new SelfSelectAgent();
        private SelfSelectConfig _cachedConfig;
        private readonly object _locker = new object();
        private readonly IRegistryQuery _registryHelper = new RegistryHelper();
    }
}
