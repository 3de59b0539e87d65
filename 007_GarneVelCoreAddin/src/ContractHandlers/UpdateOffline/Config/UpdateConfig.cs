/*
 * Holds shared offline-update settings: the download and preload folders under the configuration
 * root, the time format used for revision folder names, and the default client name.
 */
using Evritra.VantageService.Utilities;

namespace GarneVel.CoreAddin.ContractHandlers.UpdateOffline.Config
{
    public class UpdateConfig
    {
        public static readonly string LocalDownloadBasePath =
            $@"{VantageConfigUtil.ConfigurationRoot}\Experiences";
        public static readonly string PreloadBasePath =  $@"{VantageConfigUtil.ConfigurationRoot}\Preload";

        public const string UiRevisionFormat = "yyyyMMdd-HHmm";
        public const string FallbackClientName = "consumer";

    }
}
