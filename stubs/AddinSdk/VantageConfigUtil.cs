// Stand-in for the add-in SDK's folder roots (Evritra.VantageService.Utilities.VantageConfigUtil):
// every folder of the service lies under the machine's common application data folder, or under the
// folder that the VANTAGE_ROOT environment variable names.
using System;
using System.IO;

namespace Evritra.VantageService.Utilities
{
    public static class VantageConfigUtil
    {
        public static string VantageRoot => Environment.GetEnvironmentVariable("VANTAGE_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "Vantage");
        public static string LogFolder => Path.Combine(VantageRoot, "Logs");
        public static string AddinSettingsFolder => Path.Combine(VantageRoot, "AddinSettings");
        public static string ConfigurationRoot => VantageRoot;
        public static string ServiceConfigRoot => Path.Combine(VantageRoot, "Service");
        public static string AddinRootFolder => Path.Combine(VantageRoot, "Addins");
        public static string AddinConfigRoot => Path.Combine(VantageRoot, "AddinConfig");
    }
}
