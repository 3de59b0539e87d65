using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;
using GarneVel.ModernPreloadAddin.Utils;

namespace GarneVel.ModernPreloadAddin.ParametersTypes
{
    /// <summary>
    /// Class with methods and properties for entitled app addin action.
    /// </summary>
    public class GetEntitledAppsParameters : BaseParameter
    {
        /// <summary>
        /// Method to generate UDC parameter.
        /// </summary>
        /// <param name="appCache">AppCache instance</param>
        /// <returns>ParametersTypes.UDC.GetEntitledAppsUdcParameter class</returns>
        public GetEntitledAppsUdcParameters ToUdcParameter(IAppCache appCache)
        {
            // DeviceId comes from the registry, not from this object's DeviceId. A null AppName or
            // AppVersion is left out of the JSON, and Device is never set.
            return new GetEntitledAppsUdcParameters()
            {
                DeviceId = appCache.GetDeviceId(),
                ComponentVersion = new ComponentVersion()
                {
                    AppVersion = AppVersion,
                    AppName = AppName,
                },
            };
        }
    }
}
