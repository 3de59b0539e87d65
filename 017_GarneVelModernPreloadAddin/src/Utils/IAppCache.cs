// IAppCache as AppCache.InMemory.cs declares it (AppCache.InMemory.cs stays out of the build, see README).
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
}
