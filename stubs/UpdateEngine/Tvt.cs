// Stand-in for the maker's Tvt libraries that the update engine and the system-update add-in use
// (Tvt.Util, Tvt.Util.Enum, Tvt.XmlPackageProcessor, Tvt.FileDownloader, Tvt.Mapping, Tvt.Nls,
// Tvt.DataTypes): environment checks, registry and disk helpers, package descriptor enums, the
// language map, the translated-string repository and the UWP package helpers. UWP activation and
// restarting Windows cannot happen here; they fail as on a machine without them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Microsoft.Win32;
using Tvt.DataTypes;

namespace Tvt.Util.Enum
{
    public enum ExecuteType
    {
        // names of the engine's generations for the same launch share one value
        EXE = 0, MANUAL = 0,
        SCAN = 1,
        Auto = 2, AUTOMATIC = 2,
        WindowsUpdate = 3,
        Local = 4, CmdAutoUpdate = 4,
        CheckUpdateVerReset = 5,
        Dock = 6,
        Scheduler = 7,
        SlwOverWinRM = 8
    }
}

namespace Tvt.Util.Log
{
    public enum Level { Info, Warning, Error, ERROR }
}

namespace Tvt.Util
{
    public static class EnvironmentUtilities
    {
        /// <summary>The app that an update session started without a client name belongs to.</summary>
        public static string AutoUpdateCurrentAppName => IsVantageLEInstalled() ? "Evritra Commercial Vantage" : IsBaiyingInstalled() ? "联想百应" : "Evritra Vantage";

        public static bool IsVantageInstalled() => new PackageLocator().IsUWPInstalled("E046963F.EvritraCompanion_k1h2ywk1493x8") || new PackageLocator().IsUWPInstalled("E046963F.EvritraCompanionBeta_k1h2ywk1493x8");

        public static bool IsVantageLEInstalled() => new PackageLocator().IsUWPInstalled("E046963F.EvritraSettingsforEnterprise_k1h2ywk1493x8");

        public static bool IsBaiyingInstalled() => RegistryUtilities.ReadSZ(RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, @"SOFTWARE\Evritra\Baiying", "InstallPath") != null;

        /// <summary>Files whose CRC failed are listed in the engine's CrcFailedFiles.txt.</summary>
        public static bool IsCrcFailedFile(string path)
        {
            var list = Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "CrcFailedFiles.txt");
            return File.Exists(list) && File.ReadAllLines(list).Contains(path, StringComparer.OrdinalIgnoreCase);
        }
    }

    public static class RegistryUtilities
    {
        public enum REGUTIL_KEYS { HKEY_LOCAL_MACHINE, HKEY_CURRENT_USER }

        public static string ReadSZ(REGUTIL_KEYS root, string key, string name)
        {
            var hive = root == REGUTIL_KEYS.HKEY_LOCAL_MACHINE ? Registry.LocalMachine : Registry.CurrentUser;
            using (var k = hive.OpenSubKey(key))
            {
                return k?.GetValue(name)?.ToString();
            }
        }
    }

    public static class DiskUtilities
    {
        public static ulong AvailableDiskSpaceByAPI(string drive)
        {
            var root = Path.GetPathRoot(Path.IsPathRooted(drive) && !drive.Contains(":") ? drive : Tvsu.Environment.EnvironmentManager.GetAppDataFolder());
            return (ulong)new DriveInfo(root).AvailableFreeSpace;
        }

        public static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
    }

    public static class Utilities
    {
        /// <summary>Creates the engine's data folder.</summary>
        public static void SetDirectoryPermission() => Directory.CreateDirectory(Tvsu.Environment.EnvironmentManager.GetAppDataFolder());

        public static bool CheckDirectoryPermission(string dir)
        {
            Directory.CreateDirectory(dir);
            return true;
        }
    }
}

namespace Tvt.DataTypes
{
    [Flags]
    public enum ActivateOptions { None = 0, DesignMode = 1, NoErrorUI = 2, NoSplashScreen = 4 }

    /// <summary>Finds installed UWP packages in the user's package repository of the registry.</summary>
    public class PackageLocator
    {
        private const string Repository = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        public bool IsUWPInstalled(string familyName) => GetInstalledPackagesByFmailyName(familyName) != null;

        public PackageInformation GetInstalledPackagesByFmailyName(string familyName)
        {
            var parts = (familyName ?? "").Split('_');
            using (var key = Registry.CurrentUser.OpenSubKey(Repository))
            {
                var name = key?.GetSubKeyNames().FirstOrDefault(n => n.StartsWith(parts[0] + "_", StringComparison.OrdinalIgnoreCase) && n.EndsWith("_" + parts.Last(), StringComparison.OrdinalIgnoreCase));
                if (name == null)
                {
                    return null;
                }
                return new PackageInformation { FullName = name, AppVersion = Version.Parse(name.Split('_')[1]) };
            }
        }
    }

    /// <summary>UWP activation needs the Windows shell.</summary>
    public static class ApplicationActivationHelper
    {
        public static void ActivateApplication(string appUserModelId, string arguments, ActivateOptions options, ref uint processId) =>
            throw new PlatformNotSupportedException("No application activation manager on this system");
    }

    public static class InteropsHelper
    {
        public static uint CreateProcess(string path, string workingDirectory, string arguments)
        {
            using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false }))
            {
                return (uint)p.Id;
            }
        }
    }

    public class PackageInformation
    {
        public string FullName { get; set; }
        public Version AppVersion { get; set; }
    }
}

namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// Reboot types of a package descriptor: 0 to 5 are the numbers of the packaging
    /// specification; the other names of the engine's generations follow, REBOOT and
    /// REBOOT_DELAYED being its other names of ForceReboot and RebootDelayed.
    /// </summary>
    public enum RebootType
    {
        NoReboot = 0, ForceReboot = 1, StageOnly = 2, REQUIRE = 3, Shutdown = 4, RebootDelayed = 5,
        FORCE = 11, OPTIONAL, REBOOT = ForceReboot, RestartUpdate = 14, REBOOT_DELAYED = RebootDelayed, RebootImmediately = 16, SaveWork, AnyTime, Delayed
    }

    /// <summary>Package types: 1 to 4 are the numbers of the packaging specification.</summary>
    public enum PackageType { Application = 1, Driver = 2, BIOS = 3, FIRMWARE = 4, Recommended = 5 }

    public enum SeverityType { Critical, Recommended, Optional }

    public static class PackageProcessor
    {
        /// <summary>A descriptor is valid when it is well-formed XML and, where the schema file exists, valid against it.</summary>
        public static bool ValidateDescriptor(string xmlFile, string xsdFile)
        {
            try
            {
                var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                if (File.Exists(xsdFile))
                {
                    settings.Schemas.Add(null, xsdFile);
                    settings.ValidationType = ValidationType.Schema;
                }
                using (var reader = XmlReader.Create(xmlFile, settings))
                {
                    while (reader.Read())
                    {
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Tvt.FileDownloader
{
    public class FileToDownloadBean
    {
        public string ServerPath { get; set; }
        public string LocalPath { get; set; }
        public string CRC { get; set; }
    }
}

namespace Tvt.Mapping
{
    public class Language
    {
        public string LPS { get; set; }
    }

    /// <summary>
    /// The language map (lines "CODE=LPS" in the mapping file, e.g. "ENU=en"); English is always
    /// there.
    /// </summary>
    public class MappingParser
    {
        public MappingParser(string path)
        {
            Languages["ENU"] = new Language { LPS = "en" };
            if (File.Exists(path))
            {
                foreach (var line in File.ReadAllLines(path).Select(l => l.Split('=')).Where(p => p.Length == 2))
                {
                    Languages[line[0].Trim()] = new Language { LPS = line[1].Trim() };
                }
            }
        }

        public Dictionary<string, Language> Languages { get; } = new Dictionary<string, Language>();
    }
}

namespace Tvt.Nls
{
    /// <summary>A translated-string file: lines "key=text".</summary>
    public class StringRepository
    {
        private readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public StringRepository(string path)
        {
            foreach (var line in File.ReadAllLines(path))
            {
                var i = line.IndexOf('=');
                if (i > 0)
                {
                    strings[line.Substring(0, i).Trim()] = line.Substring(i + 1);
                }
            }
        }

        public bool TryGetString(string key, out string value) => strings.TryGetValue(key, out value);

        public string this[string key] => strings[key];
    }
}
