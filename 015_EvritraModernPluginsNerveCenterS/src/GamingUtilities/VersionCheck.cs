using System.Linq;
using Microsoft.Win32;

namespace Evritra.Modern.Plugins.GamingUtilities
{
    /// <summary>Whether the companion app (Vantage) is installed for the user: its package in the user's package repository.</summary>
    public class VersionCheck
    {
        private const string PackagesPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
        private const string VantagePackagePrefix = "E046963F.EvritraCompanion_";
        private static readonly VersionCheck Instance = new VersionCheck();

        public static VersionCheck GetInstance() => Instance;

        public bool CheckVantage()
        {
            using (RegistryKey packages = Registry.CurrentUser.OpenSubKey(PackagesPath))
            {
                return packages != null && packages.GetSubKeyNames().Any(name => name.StartsWith(VantagePackagePrefix));
            }
        }
    }
}
