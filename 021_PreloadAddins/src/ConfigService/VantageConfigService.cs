/*
 * Singleton that turns cached configuration into the current subscription (the service plus
 * add-ins) and the settings dictionary. The constructor loads the JSON cache file and then calls
 * Update. Update re-derives the settings and the per-component version choices from the cached
 * XML, writes the cache back, and calls LoadConfig again so the public properties reflect the
 * saved file. Update proceeds only when impersonation succeeds, and it returns a delay in
 * milliseconds. Errors are logged and not thrown, leaving earlier values in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using PreloadAddins.ConfigService.Algorithm;
using PreloadAddins.ConfigService.Entity;

namespace PreloadAddins.ConfigService
{
    public class VantageConfigService : IVantageConfigService, IDisposable
    {
        /// <summary>
        /// Created when the type is first used. The constructor reads and writes the cache file, so
        /// the first access to Instance does file I/O.
        /// </summary>
        public static VantageConfigService Instance { get; } = new VantageConfigService();

        /// <summary>
        /// 8 * 60 * 60 * 1000 = 28,800,000 milliseconds.
        /// </summary>
        private const int EightHours = 8 * 60 * 60 * 1000;

        private const int TenMinutes = 10 * 60 * 1000;
        private static string CacheConfigLocation =>
            VantageConfigUtil.ConfigurationRoot + @"\SystemData\ConfigService\ConfigCache.json";

        private readonly AutoResetEvent _updateEvent = new AutoResetEvent(true);
        
        private readonly bool _exit = false;
        private string _lastETag;

        private VantageConfigCache _cache;
        private Dictionary<string, string> _subscriptionChoices = new Dictionary<string, string>();
        private Dictionary<string, string> _frontComponents = new Dictionary<string, string>();
        private Dictionary<string, string> _settings = new Dictionary<string, string>();
        private Dictionary<string, bool> _feature = new Dictionary<string, bool>();

        private VantageConfigService()
        {
            LoadConfig();
            Update(true);
        }

        public VantageSubscription Subscription { get; protected set; }

        public Dictionary<string, string> Settings { get; protected set; }

        public void Dispose()
        {
            _updateEvent?.Dispose();
        }

        /// <summary>
        /// If the cache file is missing or unreadable, the exception is logged and Subscription
        /// stays as it was, which is null on the first load. Cache dictionaries that are absent
        /// fall back to the current ones.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                _cache = VantageConfigCache.FromJson(File.ReadAllText(CacheConfigLocation));
                _lastETag = _cache.ETag;
                _settings = _cache.Settings ?? _settings;
                _subscriptionChoices = _cache.Subscription ?? _subscriptionChoices;
                var newSubscription =
                    GenerateSubscription(VantageConfig.FromXml(_cache.Cache));
                // Comparing serialized XML replaces Subscription only when its content actually
                // changed.
                if(newSubscription.ToXml() != Subscription?.ToXml())
                    Subscription = newSubscription;

                // Settings and _settings refer to the same dictionary object.
                Settings = _settings;
            }
            catch(Exception e)
            {
                Logger.Warn($@"failed to load Config: {e.Message}");
            }
        }

        private VantageSubscription GenerateSubscription(VantageConfig vantageCfg)
        {
            var subscriptions = vantageCfg.GetSubscription();
            return new VantageSubscription
            {
                Service = subscriptions.GetService(),
                Addins = subscriptions.GetAddins(),
            };
        }

        private int Update(bool useCache = false)
        {
            try
            {
                // The helper is only used to test whether impersonation works. It is disposed
                // before the cache is processed.
                using(var impersonator = new ImpersonateHelper())
                {
                    if(!impersonator.SuccefullyImpersonated)
                    {
                        Logger.Info("Not time to update the config since cannot impersonate succefully");
                        return TenMinutes;
                    }
                }

                // The ETag and the content written back are the ones already cached. The save
                // therefore rewrites the same XML alongside freshly derived settings and choices.
                var lastETag = _lastETag;
                var lastContent = _cache?.Cache;
                var latestConfig = VantageConfig.FromXml(lastContent);
                // A null config yields empty settings instead of keeping the old ones.
                _settings = latestConfig?.GetSettings() ?? new Dictionary<string, string>();
                _subscriptionChoices = UpdateSubscriptionChoices(latestConfig);
                _lastETag = lastETag;
                Save(lastContent);
                // Reloading from the file just saved makes Subscription and Settings match what is
                // on disk.
                LoadConfig();
            }
            catch(Exception e)
            {
                Logger.Warn(e.Message);
            }
            return EightHours;
        }

        /// <summary>
        /// Maps each component name to its version string. For example, a component "Evritra
        /// Vantage Service" with version "1.2.3" gives the entry "Evritra Vantage Service" →
        /// "1.2.3". The result is empty when there are no subscriptions.
        /// </summary>
        private Dictionary<string, string> UpdateSubscriptionChoices(VantageConfig latestConfig)
        {
            var subscriptions = latestConfig.GetSubscription();
            var subscriptionChoices = new Dictionary<string, string>();
            if(subscriptions != null)
                foreach(var o in subscriptions)
                    subscriptionChoices[o.Key] = o.Value.Version;
            return subscriptionChoices;
        }

        /// <summary>
        /// The file is written only when the parent directory exists or CreateFolder reports
        /// success. Failures are logged and not thrown.
        /// </summary>
        private void Save(string latestContent)
        {
            try
            {
                var cache = new VantageConfigCache
                {
                    Cache = latestContent,
                    Subscription = _subscriptionChoices,
                    Settings = _settings,
                    ETag = _lastETag
                };
                var info = new FileInfo(CacheConfigLocation);
                if(info.Directory != null && FileSystemUtil.SystemSecureFolder.CreateFolder(info.Directory.FullName))
                    File.WriteAllText(CacheConfigLocation, cache.ToIntentedJson());
            }
            catch(Exception e)
            {
                Logger.Warn(e.Message);
            }
        }
    }
}
