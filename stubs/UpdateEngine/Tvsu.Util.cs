// Stand-in for the update engine's utilities (Tvsu.Util, Tvsu.Util.Log, Tvsu.Sdk, Tvsu.Nls,
// Tvsu.Coreq, Tvsu.Egather, Tvsu.Gur, Tvsu.WMI): its logger (a log file), usage metrics (kept as
// JSON lines in Metrics.log of the engine's data folder), restart and shutdown (not possible here:
// they fail), the SDK's status queries, co-requisite checks, the install detection of a package
// (the version the descriptor says is installed against the package version) and the dock WMI
// classes (kept in memory: there is no WMI here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Environment;
using Tvt.Util.Log;

namespace Tvsu.Util.Log
{
    public interface ITvsuLogger
    {
        void Info(string message);
        void Warning(string message);
        void Severe(string message);
    }

    public class TvsuLogger : ITvsuLogger
    {
        public static TvsuLogger Instance { get; } = new TvsuLogger();

        public TvsuLogger Logger => this;

        public void Info(string message) => Log(Level.Info, message);
        public void Warning(string message) => Log(Level.Warning, message);
        public void Severe(string message) => Log(Level.Error, message);

        public void Log(Level level, string message, Exception ex = null)
        {
            try
            {
                Directory.CreateDirectory(VantageConfigUtil.LogFolder);
                lock (this)
                {
                    File.AppendAllText(Path.Combine(VantageConfigUtil.LogFolder, "Tvsu.log"), $"{DateTime.Now:s} {level.ToString().ToUpperInvariant()} {message}{(ex == null ? "" : " " + ex)}{System.Environment.NewLine}");
                }
            }
            catch (IOException)
            {
            }
        }
    }
}

namespace Tvsu.Util
{
    public static class MetricEventFactory
    {
        public static string LaunchMode { get; set; }
        public static string RepositoryType { get; set; } = "Local";

        public static class Constants
        {
            public enum Trigger { OnDemand, Manual, SCHEDULED, ScheduledTask, Runonce, timer }
            public enum TaskResult { Success, Failure, Canceled, IgnoredDueToACNotPlugged, SUCCESS, FAILED }
            public enum PrivLevel { admin, user }
        }

        public class CheckForUpdatesEventTaskParams
        {
            public string RepoType { get; set; }
            public bool IsLoggedIn { get; set; }
            public string VantageVersion { get; set; }
        }

        public class CheckForUpdatesEventUpdateDescrption
        {
            public string UpdateId { get; set; }
            public string UpdateSeverity { get; set; }
        }

        public class EvaluateUpdatesEventDescription
        {
            public string UpdateId { get; set; }
        }

        public class InstallUpdateEventTaskParams
        {
            public string RepoType { get; set; }
            public bool IsLoggedIn { get; set; }
            public string UpdateId { get; set; }
            public string UpdateName { get; set; }
            public string UpdateSeverity { get; set; }
            public string OldVersion { get; set; }
            public string NewVersion { get; set; }
            public string PrivLevel { get; set; }
            public string InstallerExecuted { get; set; }
            public string VantageVersion { get; set; }
            public string IsPreloadedSystem { get; set; }
        }

        public class ChangeScheduleEventTaskParams { }

        public class ExceptionEventTaskParams
        {
            public string ExceptionInfo { get; set; }
        }

        public class NotMatchWithLastTimeExceptionTaskParams : ExceptionEventTaskParams
        {
            public string ExceptionType { get; set; }
            public string PackageID { get; set; }
            public string PreviousVersion { get; set; }
        }

        public class ApplicabilityExceptionTaskParams { }

        public class DownloadAndInstallApplicationParams { }
    }

    /// <summary>Writes each metric event as one JSON line to Metrics.log; failures are swallowed.</summary>
    public static class MetricCollectionSub
    {
        private static void Write(string name, object data)
        {
            try
            {
                lock (typeof(MetricCollectionSub))
                {
                    File.AppendAllText(Path.Combine(EnvironmentManager.GetAppDataFolder(), "Metrics.log"), JsonConvert.SerializeObject(new { Event = name, Time = DateTime.Now, Data = data }) + System.Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        public static void CheckForUpdates(string launchMode, int updateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string taskDuration, string checkResult, List<MetricEventFactory.CheckForUpdatesEventUpdateDescrption> resultDescList) =>
            Write("CheckForUpdates", new { launchMode, updateCount, taskParams, taskDuration, checkResult, resultDescList });
        public static void EvaluateUpdates(string launchMode, int evaluateCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string totalDuration, string evaluateResult, List<MetricEventFactory.EvaluateUpdatesEventDescription> resultDescList) =>
            Write("EvaluateUpdates", new { launchMode, evaluateCount, taskParams, totalDuration, evaluateResult, resultDescList });
        public static void DownloadXml(string launchMode, int taskCount, MetricEventFactory.CheckForUpdatesEventTaskParams taskParams, string duration, string downloadResult, string resultDesc) =>
            Write("DownloadXml", new { launchMode, taskCount, taskParams, duration, downloadResult, resultDesc });
        public static void InstallUpdate(string launchMode, MetricEventFactory.InstallUpdateEventTaskParams taskParams, string taskDuration, string installResult, string resultDesc) =>
            Write("InstallUpdate", new { launchMode, taskParams, taskDuration, installResult, resultDesc });
        public static void ChangeSchedule(MetricEventFactory.ChangeScheduleEventTaskParams taskParams) => Write("ChangeSchedule", taskParams);
        public static void Exception(MetricEventFactory.ExceptionEventTaskParams taskParams, string launchMode) => Write("Exception", new { taskParams, launchMode });
        public static void ApplicabilityException(MetricEventFactory.ApplicabilityExceptionTaskParams taskParams) => Write("ApplicabilityException", taskParams);
        public static void DownloadAndInstallApplication(MetricEventFactory.DownloadAndInstallApplicationParams taskParams) => Write("DownloadAndInstallApplication", taskParams);
        public static void ClickRebootDialog(bool reboot) => Write("ClickRebootDialog", new { reboot });
    }

    /// <summary>Restarting or shutting down Windows is not possible here.</summary>
    public static class ExitWindows
    {
        public static void RestartSystem() => throw new PlatformNotSupportedException("Restarting the system is not possible here");
        public static void ShutdownSystem() => throw new PlatformNotSupportedException("Shutting down the system is not possible here");
    }

    /// <summary>Impersonation entry points that the service sets; unset here (the host runs as the user).</summary>
    public static class DllImportWrapper
    {
        public static Func<bool> StartImpersonateLoggedOnUserFunc { get; set; }
        public static Func<bool> StopImpersonateLoggedOnUserFunc { get; set; }
        public static Func<bool> IsCurrentLoggedUserAdministratorFunc { get; set; }
    }

    public static class Tools
    {
        public static Update[] JoinLists(Update[] a, Update[] b) => (a ?? new Update[0]).Concat(b ?? new Update[0]).ToArray();

        public static bool IsVantage3Running() => System.Diagnostics.Process.GetProcessesByName("EvritraVantage").Length > 0;
    }

    public static class CrcGenerator
    {
        public static string GetSHA256Hash(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    public static class SystemContextRegistrySystemManager
    {
        /// <summary>Whether a registry key ("HKEY_CURRENT_USER\..." or "HKEY_LOCAL_MACHINE\...") exists.</summary>
        public static bool IsKeyPathExsit(string path)
        {
            var i = path.IndexOf('\\');
            var hive = path.Substring(0, i) == "HKEY_CURRENT_USER" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;
            using (var key = hive.OpenSubKey(path.Substring(i + 1)))
            {
                return key != null;
            }
        }
    }

    public static class PreferredLanguageUtilities
    {
        public static string GetPreferredLanguage() => System.Globalization.CultureInfo.CurrentUICulture.Name;
    }

    public static class StringUtil
    {
        /// <summary>A file matches a CRC (its SHA-256) when the CRC is empty or equal.</summary>
        public static bool CheckFileCRC(string path, string crc) => string.IsNullOrEmpty(crc) || (File.Exists(path) && string.Equals(CrcGenerator.GetSHA256Hash(path), crc, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Common.tvt_util
{
    /// <summary>The engine's XML serializer.</summary>
    public static class Serializer
    {
        public static string Serialize(object value) => Evritra.Modern.Utilities.Services.Serializer.Serialize(value);
        public static T Deserialize<T>(string text) => Evritra.Modern.Utilities.Services.Serializer.Deserialize<T>(text);
    }

    public static class ProcessLauncher
    {
        /// <summary>An executable is valid when the file exists and its signature is trusted.</summary>
        public static bool ValidateExecutable(string path) =>
            File.Exists(path) && Evritra.CertificateValidation.FileValidator.GetTrustStatus(path) == Evritra.CertificateValidation.TrustStatus.OK;
    }

    public interface IEnvironmentUtilitiesWrapper
    {
        bool IsVantageLEInstalled();
    }

    public class EnvironmentUtilitiesWrapper : IEnvironmentUtilitiesWrapper
    {
        public bool IsVantageLEInstalled() => Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled();
    }
}

namespace Tvsu.Sdk
{
    public class SuSdk
    {
        public static SuSdk Instance { get; } = new SuSdk();

        public Update[] GetUpdatesByStatus(UpdateStatus status) => Tvsu.Engine.DataBase.Instance.GetUpdatesByStatus(status);
    }
}

namespace Tvsu.Nls
{
    public class NlsResources
    {
        public static NlsResources Instance { get; } = new NlsResources();

        public string PluginLanguage { get; set; } = "en";
    }
}

namespace Tvsu.Coreq
{
    public class CoreqProcessor
    {
        /// <summary>Keeps the updates whose co-requisites are all installed or in the list.</summary>
        public Update[] DependPackageCheck(Update[] updates)
        {
            var ids = new HashSet<string>(updates.Select(u => u.Id));
            return updates.Where(u =>
            {
                u.LoadUpdateDetector(false);
                return u.Detector.CoreqUpdates.All(c => ids.Contains(c.Id) || c.Status == UpdateStatus.Installed);
            }).ToArray();
        }
    }
}

namespace Tvsu.Egather
{
    /// <summary>The gathered system data that detection reads: here the installed versions of the descriptors.</summary>
    public class EgatherParser
    {
    }

    public static class EgatherManager
    {
        private static EgatherParser egather;

        public static EgatherParser Egather => egather ?? (egather = new EgatherParser());

        public static void InvalidateEgather() => egather = null;
    }
}

namespace Tvsu.Gur
{
    /// <summary>Detects whether an update is installed: the detected version equals the package version.</summary>
    public class GUR2
    {
        private Update update;

        public Tvsu.Egather.EgatherParser EGatherParser { get; set; }

        public void SetXmlDescriptor(Update update) => this.update = update;

        public bool DetectInstall() => update?.Package != null && update.GetDetectVersion() == update.Package.Version;
    }
}

namespace Tvsu.WMI
{
    /// <summary>The WMI repository of a class; no WMI here, so it holds the objects saved in this process.</summary>
    public class CrudWMIRepository<T> where T : class
    {
        private static readonly Dictionary<string, T> Objects = new Dictionary<string, T>();

        public T FindById(string id) => id != null && Objects.TryGetValue(id, out var value) ? value : null;

        public void Save(T value)
        {
            var id = (string)typeof(T).GetProperty("DockId")?.GetValue(value);
            if (id != null)
            {
                Objects[id] = value;
            }
        }
    }
}

namespace Tvsu.WMI.Dock
{
    public class DockDevice
    {
        private static DockDevice instance;

        public static DockDevice GetInstance() => instance;

        public string DockId { get; set; }
        public string FWVersion { get; set; }
        public string AvailableFWVersion { get; set; }
    }

    public class DockInfo
    {
        public string DockId { get; set; }
        public string FWVersion { get; set; }
        public string AvailableFWVersion { get; set; }
        public string LastUpdateOn { get; set; }
        public bool LatestFirmwareFlag { get; set; }
    }

    public class DockManager
    {
        public string DockId { get; set; }
        public string MachineType { get; set; }
        public string MACAddress { get; set; }
        public string SerialNumber { get; set; }
        public string OldVersion { get; set; }
        public string NewVersion { get; set; }
        public string ErrorCode { get; set; }
        public string FWUpdateDate { get; set; }
        public string UpdateStatus { get; set; }
    }

    public class DockPackgeInfo
    {
        public DockManager dockManager { get; set; }
        public string packageID { get; set; }
    }

    /// <summary>The dock firmware update that a session tracks (package, dock, versions, result).</summary>
    public class DockManagerWMIHelper
    {
        public static DockManagerWMIHelper Instance { get; } = new DockManagerWMIHelper();

        private DockPackgeInfo data;

        public void InitializeData(DockPackgeInfo dockPackage) => data = dockPackage;

        public void Save()
        {
        }

        public string GetDockPackageID() => data?.packageID;
        public string GetDockID() => data?.dockManager?.DockId;
        public string GetNewVersion() => data?.dockManager?.NewVersion;

        public void Update(string status, string returnCode, string date)
        {
            if (data?.dockManager != null)
            {
                data.dockManager.UpdateStatus = status;
                data.dockManager.ErrorCode = returnCode;
                data.dockManager.FWUpdateDate = date;
            }
        }

        public void Clear() => data = null;
    }
}
