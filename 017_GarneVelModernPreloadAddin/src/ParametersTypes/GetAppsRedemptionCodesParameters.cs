using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;
using GarneVel.ModernPreloadAddin.Utils;
using System.Collections.Generic;
using System.Linq;

namespace GarneVel.ModernPreloadAddin.ParametersTypes
{
    /// <summary>
    /// Class with methods and properties for get app redemption codes app addin action.
    /// </summary>
    public class GetAppsRedemptionCodesParameters : BaseParameter
    {
        /// <summary>
        /// Gets or sets the list of apps.
        /// </summary>
        public IEnumerable<App> AppList { get; set; }

        /// <summary>
        /// Method to generate UDC parameter.
        /// </summary>
        /// <param name="appCache">AppCache instance</param>
        /// <returns>GetAppRedemptionCodesUdcParameters</returns>
        public GetAppsRedemptionCodesUdcParameters ToUdcParameter(IAppCache appCache)
        {
            // DeviceId comes from the registry, not from this object. Only the first app is used,
            // and its AppId becomes L1FruPn. AppList must be non-empty or First throws.
            // ModuleFruPn is null when the app is not cached.
            return new GetAppsRedemptionCodesUdcParameters()
            {
                DeviceId = appCache.GetDeviceId(),
                L1FruPn = this.AppList.First().AppId,
                ModuleFruPn = appCache.GetModuleFrunPn(this.AppList.First().AppId),
            };
        }
    }
}
