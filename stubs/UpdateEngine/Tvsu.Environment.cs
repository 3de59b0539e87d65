// Stand-in for the update engine's environment (Tvsu.Environment.EnvironmentManager): its folders,
// settings and system state. Data lie under $VANTAGE_ROOT/AddinData/ZenviDex/ (the engine's
// ProgramData folder); the settings are read from the registry key
// HKLM\SOFTWARE\Evritra\SystemUpdateAddin\Settings (value names as the properties), with the
// engine's defaults where absent.
using System;
using System.IO;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;

namespace Tvsu.Environment
{
    public interface IEnvironmentManager
    {
        string GetAppProgramDataFolder();
        string GetAddinAppDataFolder();
    }

    public class EnvironmentManager : IEnvironmentManager
    {
        private const string SettingsKey = @"SOFTWARE\Evritra\SystemUpdateAddin\Settings";

        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        public static string CurrentUapVersion { get; set; }
        public static bool IsFirstTimeScheduler { get; set; }
        public static string IsPreloadSystem { get; set; } = "no";
        public static bool IsLIDLoggedIn { get; set; }

        /// <summary>The engine's data folder, ending with a separator; created when missing.</summary>
        public static string GetAppDataFolder()
        {
            var folder = Path.Combine(VantageConfigUtil.VantageRoot, "AddinData", "ZenviDex") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(Path.Combine(folder, "session"));
            return folder;
        }

        /// <summary>Where the add-in's files are installed, ending with a separator.</summary>
        public static string InstallDirectory => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        public static string MappingInterfacePath => InstallDirectory + "Mapping.txt";

        /// <summary>The folder of package descriptors that a search reads (setting UpdateRepository).</summary>
        public static string RepositoryFolder => Setting("UpdateRepository") ?? Path.Combine(GetAppDataFolder(), "Repository");

        public static bool IsMetricsEnabled() => Instance.MetricsEnabled == "YES";

        public string GetAppProgramDataFolder() => Path.Combine(VantageConfigUtil.VantageRoot, "ProgramData");

        public string GetAddinAppDataFolder() => GetAppDataFolder();

        public string MetricsEnabled { get; set; } = Setting("MetricsEnabled") ?? "YES";
        public string KeepInstallerFile { get; set; } = Setting("KeepInstallerFile") ?? "NO";
        public string SimulatedUapVersion { get; set; } = Setting("SimulatedUapVersion");
        public bool IsShowRealResultSupported { get; set; } = Setting("IsShowRealResultSupported") == "True";
        public bool IsReadmeHtmlSupported { get; set; } = Setting("IsReadmeHtmlSupported") != "False";
        public bool IsAutoUdpateCancelSupported { get; set; } = Setting("IsAutoUdpateCancelSupported") == "True";
        public bool? AutoPackageTypeFilterValue { get; set; } = Setting("AutoPackageTypeFilterValue") == null ? (bool?)null : Setting("AutoPackageTypeFilterValue") == "True";
        public bool PackageTypeFilterEnabled { get; set; } = Setting("PackageTypeFilterEnabled") == "True";
        public bool IsSystemSuspend { get; set; }
        public bool IsSystemResume { get; set; }
        public bool IsSuspendWhenInstall { get; set; }
        public DateTime ResumeDateTime { get; set; }

        /// <summary>Updates are managed by the device manager (LDM) when its policy value is set.</summary>
        public bool IsControlledByLDM() => Setting("ControlledByLDM") == "True";

        private static string Setting(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key?.GetValue(name)?.ToString();
            }
        }
    }
}
