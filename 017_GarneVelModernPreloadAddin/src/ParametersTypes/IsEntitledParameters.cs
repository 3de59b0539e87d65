using GarneVel.ModernPreloadAddin.ParametersTypes.UDC;
using GarneVel.ModernPreloadAddin.Utils;

namespace GarneVel.ModernPreloadAddin.ParametersTypes
{
    /// <summary>
    /// Class with methods and properties for is entitled addin action.
    /// </summary>
    public class IsEntitledParameters : BaseParameter
    {
        /// <summary>
        /// Method to generate UDC parameter.
        /// </summary>
        /// <param name="appCache">AppCache instance</param>
        /// <returns>ParametersTypes.UDC.IsEntitledUdcParameters</returns>
        public IsEntitledUdcParameters ToUdcParameter(IAppCache appCache)
        {
            // DeviceId comes from the registry, not from this object's DeviceId. A null AppName or
            // AppVersion is left out of the JSON, and Device is never set.
            return new IsEntitledUdcParameters()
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
