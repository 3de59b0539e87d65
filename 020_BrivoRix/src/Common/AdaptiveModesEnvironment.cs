/*
 * Shared static hub for the adaptive-modes add-in. It exposes the assembly's folder and version,
 * and relays a policy change, a feature-status scan and a service recovery to subscribers through
 * static events. It also works out which app type is present. ScanFeatureStatus runs the handlers
 * on a pool thread and keeps a per-user flag, so that after a reported service error a later
 * healthy scan raises OnLvfResumed. GetVantageType prefers a machine registry value and falls back
 * to checking installed packages.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.RegistryUtil;
using Evritra.VantageService.Utilities.Addin;
using BrivoRix.Entry.Events;
using BrivoRix.PayloadTypes;
using Windows.Management.Deployment;

namespace BrivoRix.Common
{
    /// <summary>
    /// Handlers get the status by ref and may fill it in or replace it.
    /// </summary>
    public delegate void UpdateFeatureStatus(ref FeatureStatus settings);
    /// <summary>
    /// A handler sets hasError to true to keep the recovery flag at "1", so the next healthy scan
    /// tries the resend again.
    /// </summary>
    public delegate void LvfResumed(ref bool hasError);

    public static class AdaptiveModesEnvironment
    {
        public static DirectoryInfo AssemblyDirectory { get; } =
            Directory.GetParent(typeof(AdaptiveModesEnvironment).Assembly.Location);

        public static Version Version { get; } = typeof(AdaptiveModesEnvironment).Assembly.GetName().Version;

        public const string PolicyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\POLICIES\EVRITRA\COMMERCIAL VANTAGE";

        public static event System.Action OnAdaptiveModesDisabled;

        public static event UpdateFeatureStatus OnScanFeatureStatus;

        public static event LvfResumed OnLvfResumed;

        public static IRegistryQuery RegistryQuery { get; set; }

        public static void PolicyChanged(string value)
        {
            // Only the value "1" raises the event; any other value is ignored.
            if (value == "1")
            {
                OnAdaptiveModesDisabled?.Invoke();
            }
        }

        private const string LvfStatusKey = "EvritraViewServiceStatus";

        public static void ScanFeatureStatus(FeatureStatus featureStatus)
        {
            Task.Run(() =>
            {
                OnScanFeatureStatus?.Invoke(ref featureStatus);
                featureStatus.ErrorEvent();
                // With no error value at all, the stored flag is left as it is.
                if(featureStatus.EvritraViewError != null)
                {
                    if(featureStatus.EvritraViewError != EvritraViewErrorType.Ok)
                    {
                        AddinSetting.CurrentUser.Write(LvfStatusKey, "1");
                    }
                    else
                    {
                        // Resend only when an earlier scan recorded a failure.
                        if(AddinSetting.CurrentUser.Read(LvfStatusKey) == "1")
                        {
                            Evritra.VantageService.Utilities.LogUtil.Logger.Trace("Start re-send correct value to lvf service");
                            var hasError = false;
                            OnLvfResumed?.Invoke(ref hasError);
                            if (!hasError)
                            {
                                Evritra.VantageService.Utilities.LogUtil.Logger.Trace("Finish re-send correct value to lvf service");
                                AddinSetting.CurrentUser.Write(LvfStatusKey, "0");
                            }
                        }
                    }
                }
            });

        }

        public static VantageType GetVantageType()
        {
            // A missing query object or an unrecognised value makes TryParse return false, and the
            // code falls through to the package checks.
            if (VantageManager.TryParse(RegistryQuery?.QueryValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\CompanionApp",
                "VantageType", true), out var type))
            {
                return type;
            }

            // The consumer package is checked first, so it wins when both are installed; with
            // neither, Consumer is the default.
            if (IsUWPAppInstalled(VantageManager.CONSUMERPFN))
            {
                return VantageType.Consumer;
            }
            if (IsUWPAppInstalled(VantageManager.COMMERCIALPFN))
            {
                return VantageType.Commercial;
            }
            return VantageType.Consumer;
        }


        private static bool IsUWPAppInstalled(string packageFamilyName)
        {
            try
            {
                return new PackageManager()
                    .FindPackagesForUser(WindowsIdentity.GetCurrent().User?.Value,
                        packageFamilyName).Any();
            }
            catch
            {
                // Any failure of the package query counts as not installed.
                return false;
            }
        }
    }
}
