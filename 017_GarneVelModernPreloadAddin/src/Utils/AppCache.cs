using GarneVel.ModernPreloadAddin.ParametersTypes;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.DeviceInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.ModernPreloadAddin.Utils
{
    /// <summary>
    /// AppCache class.
    /// </summary>
    public class AppCache : IAppCache
    {
        /// <summary>
        /// Save the app list
        /// </summary>
        /// <param name="appList">App list to be saved.</param>
        public void SaveAppList(JToken appList)
        {
            // Any stored list is deleted before the new one is written. The stored value is the
            // whole token as JSON text.
            if (AddinSetting.LocalMachine.Read("ModernPreloadApps") != null)
            {
                AddinSetting.LocalMachine.Delete("ModernPreloadApps");
            }

            AddinSetting.LocalMachine.Write("ModernPreloadApps", JsonConvert.SerializeObject(appList));
        }

        /// <summary>
        /// Get the module FRU Part Number from application list.
        /// </summary>
        /// <param name="appId">Application Id to be used to find its module FRU Part Number.</param>
        /// <returns>The module FRU Part Number.</returns>
        public string GetModuleFrunPn(string appId)
        {
            // Returns null when nothing is stored, the stored text is blank, or no app has this
            // AppId. If AppIds repeat, the first match wins.
            var appsStr = AddinSetting.LocalMachine.Read("ModernPreloadApps");

            if (!string.IsNullOrWhiteSpace(appsStr))
            {
                var appWithModuleFrunPn = JsonConvert.DeserializeObject<IEnumerable<App>>(appsStr)
                                          .Where(x => x.AppId == appId)
                                          .FirstOrDefault();

                if (appWithModuleFrunPn == null)
                {
                    return null;
                }

                return appWithModuleFrunPn.ModuleFruPn;
            }

            return null;
        }

        /// <summary>
        /// Get device id from registry.
        /// </summary>
        /// <returns>Device Id from registry.</returns>
        public string GetDeviceId()
        {
            // This registry value, not the caller's DeviceId, feeds every UDC parameter.
            return Device.Registry.QueryValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\UDC", "device_id", true);
        }
    }
}
