/*
 * Decides whether the app applies to this device by reading a "ProductApplicability" flag from
 * online configuration. It also checks whether one fixed package family is installed by asking the
 * launcher whether that package can handle a probe URI. Both public instance checks return true at
 * once when SkipApplicabilityCheck says so, which as shown it never does.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Evritra.VantageService.Utilities;
using WinRT;
using Windows.ApplicationModel;
using GarneVel.Utilities;

namespace GarneVel.Applicable
{
    public class CommercialVantageApplicableDetector : IAppApplicableDetector
    {
        public async Task<bool> IsApplicableAsync()
        {
            if (SkipApplicabilityCheck()) return true;
            var isApplicableStr = await OnlineConfig.GetValue("ProductApplicability");

            // Defaults to true, so a missing or blank config value (logged below) leaves the app
            // applicable; otherwise only a case-insensitive "true", e.g. "TRUE", passes, and "yes"
            // fails.
            bool isApplicable = true;
            if(!string.IsNullOrWhiteSpace(isApplicableStr))
            {
                isApplicable = string.Equals(isApplicableStr , "true" , StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                LogUtil.Logger.Info("Error on GetValue from OnlineConfig");
            }

            return isApplicable || IsIgnoreBrandEnabled();
        }

        private readonly static Uri dummyUri = new Uri("mailto:dummy@mail.example");

        public async Task<bool> IsHighPriorityAppInstalled()
        {
            if (SkipApplicabilityCheck()) return true;
            return await IsAppInstalledAsync("E046963F.EvritraCompanion_k1h2ywk1493x8");
        }

        public static IAsyncOperation<bool> IsAppInstalledAsync(string packageFamilyName)
        {
            return Task.Run(async () =>
            {
                bool IsInstalled = false;
                try
                {
                    var status =  await Launcher.QueryUriSupportAsync(dummyUri, LaunchQuerySupportType.Uri, packageFamilyName);
                    // Both statuses imply the package is present: NotSupported comes back when it
                    // is installed but cannot handle the URI, while AppNotInstalled and other
                    // statuses leave the result false, as do exceptions.
                    if (status == LaunchQuerySupportStatus.NotSupported || status == LaunchQuerySupportStatus.Available)
                    {
                        IsInstalled = true;
                    }
                }
                catch (Exception e)
                {
                    LogUtil.Logger.Info($"Error checking if app {packageFamilyName} is installed. Error: {e}");
                }
                return IsInstalled;
            }).AsAsyncOperation();
        }

        public static bool IsIgnoreBrandEnabled()
        {
            return false;
        }

        public static bool SkipApplicabilityCheck()
        {
            return false;
        }
    }
}
