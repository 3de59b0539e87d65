using System;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using Newtonsoft.Json.Linq;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// Interface for the entitled app cache.
    /// </summary>
    public interface IAppCache
    {
        /// <summary>
        /// Save the list of entitled apps.
        /// </summary>
        /// <param name="appList"></param>
        void SaveAppList(JToken appList);

        /// <summary>
        /// Get the mofuleFrunpn 
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        string GetModuleFrunPn(string appId);

        /// <summary>
        /// Get the deviceID of the host device.
        /// </summary>
        /// <returns></returns>
        string GetDeviceId();
    }

    /// <summary>
    /// The implementation of IAppCache
    /// </summary>
    public partial class AppCache : IAppCache
    {
        /// <summary>
        /// Save cache in memory
        /// </summary>
        /// <param name="appList"></param>
        public void SaveAppList(JToken appList)
        {
            // A null list leaves the cache unchanged.
            if (appList == null)
            {
                Logger.Debug("AppList is null.");
                return;
            }

            // ToList projects every app before the map changes. An app missing l1FruPn or a first
            // module throws during the projection, so no entry from this call is written. A
            // repeated l1FruPn overwrites, and the last one wins.
            appList.Select(app => new { l1FruPn = app["l1FruPn"].ToString(), moduleFruPn = app["moduleList"][0]["moduleFruPn"].ToString() }).ToList()
                    .ForEach(pair =>
                    {
                        if (appHashMap.ContainsKey(pair.l1FruPn))
                        {
                            appHashMap[pair.l1FruPn] = pair.moduleFruPn;
                        }
                        else
                        {
                            appHashMap.Add(pair.l1FruPn, pair.moduleFruPn);
                        }
                    });
        }

        /// <summary>
        /// Get the cached moduleFruPn of an app
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public string GetModuleFrunPn(string appId)
        {
            // A null or empty appId returns defaultModuleFrunPn. A known appId returns its cached
            // value, and an unknown one returns null.
            return !string.IsNullOrEmpty(appId) ? appHashMap.TryGetValue(appId, out string moduleFrunPn) ? moduleFrunPn : null : defaultModuleFrunPn;
        }

        /// <summary>
        /// Get the deviceID of the host device.
        /// </summary>
        /// <returns></returns>
        [ExcludeFromCodeCoverage]
        public string GetDeviceId()
        {
            try
            {
                // Picks the first adapter, in enumeration order, faster than 1024 * 1024 * 10 =
                // 10,485,760 bit/s. Its MAC is returned as hex digits without separators.
                NetworkInterface networkAdapter = Array.Find(NetworkInterface.GetAllNetworkInterfaces(), nic => nic.Speed > 1024 * 1024 * 10);

                if (networkAdapter != null)
                {
                    return networkAdapter.GetPhysicalAddress().ToString();
                }
            }
            catch (FormatException ex)
            {
                Logger.Debug(ex.Message);
            }

            // Returned when no adapter qualifies or a FormatException is caught; other exceptions
            // propagate.
            return "UnknownDevice";
        }
    }
}
