/*
 * Fetches the update configuration XML for one client and keeps the last copy and its ETag both in
 * memory and in ConfigCache.json under a per-client folder. The constructor loads that file and
 * accepts it only if the XML check passes. LatestSubscription serves the in-memory copy for a
 * minute after the last fetch, and otherwise downloads the region's XML with the stored ETag. A
 * new payload replaces the cache and is written back to disk. A null payload leaves the previous
 * text in place.
 */
using System;
using System.IO;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config.Entity;
using GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Utilities;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.FileSystemUtil;
using Evritra.VantageService.Utilities.SerializeUtil;


namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config
{
    public class WebAppConfigFetcher
    {
        /// <summary>
        /// The Experiences folder under the service's configuration root.
        /// </summary>
        private static readonly string CacheConfigLocation = UpdateConfig.LocalDownloadBasePath + @"\";

        /// <summary>
        /// Static, so a server found by one instance changes the address for every instance.
        /// </summary>
        private static string _configUrl = "https://filedownload.example/enm/vantage30/service/appconfig";

        private readonly string _clientId;
        private WebAppConfigCache _cache;

        private DateTime _lastConfigUpdateTime = DateTime.MinValue;

        public WebAppConfigFetcher(string clientId)
        {
            this._clientId = clientId;
            LoadCache();
        }

        public string LatestSubscription => LoadLatestConfig();

        private string LoadLatestConfig()
        {
            try
            {
                // Example: after a fetch at 10:00:00, calls until 10:00:59 return the cached text,
                // and the first call at 10:01:00 or later fetches again. With no cache, every call
                // fetches.
                if (DateTime.Now < this._lastConfigUpdateTime.AddMinutes(1) && this._cache != null)
                {
                    return this._cache.Cache;
                }

                var etag = this._cache?.ETag;
                // An empty client id falls back to "consumer", which then picks both the server
                // and the file name "consumer.xml".
                var region = string.IsNullOrWhiteSpace(this._clientId) ? "consumer" : this._clientId;
                // region next can change the local repository url
                var server = AppDownloader.GetFetchServer(region);

                if(server != null)
                {
                    _configUrl = server + "/enm/vantage30/service/appconfig";
                }
                // The ETag is passed by reference, so whatever the helper leaves in it is stored
                // with the new payload.
                var payload = HttpHelper.GetXmlString($"{_configUrl}/{region}.xml", ref etag);
                if (payload != null)
                {
                    this._cache = this._cache ?? new WebAppConfigCache();
                    this._cache.ETag = etag;
                    this._cache.Cache = payload;
                    PersistCache();
                }

                // The timestamp advances even when the payload was null, so that case also waits a
                // minute before the next fetch.
                this._lastConfigUpdateTime = DateTime.Now;
                return this._cache?.Cache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error("failed to get WebAppConfig: " + e.Message);
            }

            return null;
        }

        private void LoadCache()
        {
            try
            {
                var cache = File.ReadAllText(Path.Combine(CacheConfigLocation + "/" + this._clientId, "ConfigCache.json"))
                    .FromJson<WebAppConfigCache>();

                // A cached file that fails the XML check is rejected entirely, leaving _cache
                // null, so the next LatestSubscription call fetches.
                if (!CvHelper.IsXmlStringTrusted(cache.Cache, out var message))
                {
                    throw new Exception(message);
                }
                
                this._cache = cache;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to load Cache: " + e.Message);
            }
            
        }

        private void PersistCache()
        {
            try
            {
                var directory = new FileInfo(Path.Combine(CacheConfigLocation + "/" + this._clientId, "ConfigCache.json")).Directory;
                // The file is written only when SystemSecureFolder.CreateFolder returns true.
                // Otherwise the cache lives in memory only.
                if (directory != null && SystemSecureFolder.CreateFolder(directory.FullName))
                {
                    File.WriteAllText(Path.Combine(CacheConfigLocation + "/" + this._clientId, "ConfigCache.json"), this._cache.ToIntentedJson());
                }                
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to persist Cache: " + e.Message);
            }
        }
    }
}
