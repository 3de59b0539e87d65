using System;
using System.Linq;
using Windows.Management.Deployment;
using LogUtil = Evritra.VantageService.Utilities.LogUtil;

namespace SmartInteractAddin.ContractHandlers.EyeCareMode.Utils
{
    /// <summary>
    /// Whether an app package family is installed for the user this process runs as.
    /// </summary>
    public static class InstallationChecker
    {
        public static readonly string VantageFamilyName = "E046963F.EvritraCompanion_k1h2ywk1493x8";

        public static readonly string VantageBetaFamilyName = "E046963F.EvritraCompanionBeta_k1h2ywk1493x8";

        public static readonly string SettingsForEnterpriseFamiliyName = "E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8";

        /// <summary>
        /// A failed package lookup counts as not installed.
        /// </summary>
        public static bool IsPackageInstalled(string packageFamilyName)
        {
            try
            {
                bool installed = new PackageManager().FindPackagesForUser(string.Empty, packageFamilyName).Any();
                LogUtil.Logger.Info($"{packageFamilyName} installed: {installed}");
                return installed;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("IsPackageInstalled failed:" + ex.Message);
                return false;
            }
        }
    }
}
