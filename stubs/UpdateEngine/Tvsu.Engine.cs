// Stand-in for the update engine's databases (Tvsu.Engine, beside part 016's UpateTaskListDataBase):
// the session task list's data types and status names, the package repository (the descriptor files
// of the folder EnvironmentManager.RepositoryFolder, one update each), the plug-in database of the
// last search's updates and the status database of each update, both kept as JSON files in the
// engine's data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Newtonsoft.Json;
using Tvsu.Beans;
using Tvsu.Environment;

namespace Tvsu.Engine
{
    /// <summary>Stage of the update session; the task list stores it by name.</summary>
    public enum UpdateTaskStage
    {
        idle, checking, cmdchecking, manualchecking, downloading,
        installing, INITIAL, PENDING, INSTALL_INPROGRESS, CHECKED, INSTALL_FINISHED, INSTALL_PARTIAL_FINISHED,
        CreateRestartUpdateOnceScheduleTask, CreatePreOSUpdateOnceScheduleTask, CreateMeUpdateOnceSchduleTask, ExceptionHappend
    }

    /// <summary>Status of one package of the session; the task list stores it by name.</summary>
    public enum UpdateTaskStatus
    {
        pendingdownload, downloading, downloaded, downloadfailed, pendinginstall, installing, pendingdetectinstall,
        installed, installfailed, canceled, manuallyCancelled, IgnoredDueToACNotPlugged
    }

    public delegate void detectInstallProgressDelegate(int percent, bool isReport);

    public class UpdateStatusItem
    {
        public string PackageID { get; set; }
        public string Status { get; set; }
        public string InstallTime { get; set; }
        public string ReturnCode { get; set; }
        public string InstallResultDescription { get; set; }
        public string InstallerExecuted { get; set; }
        public string MetricsRecorded { get; set; }
    }

    [XmlRoot("UpdateTaskList")]
    public class UpateTaskListInfo
    {
        public string CreateTime { get; set; }
        public string IsFirstTimeScheduler { get; set; }
        public string LaunchMode { get; set; }
        public string CheckNotifyFlag { get; set; }
        public string Stage { get; set; }
        public string AppName { get; set; }
        public bool IsLaunchVantage { get; set; }
        public string SessionId { get; set; }
        public bool HistoryUpdated { get; set; }
        public int CachedInstallPercent { get; set; }
        public DateTime InstallTime { get; set; }
        public CheckForUpdatesResult checkForUpdatesResult { get; set; }
        public UpdateStatusItem[] UpdateStatusList { get; set; }

        public void Init()
        {
            CreateTime = DateTime.Now.ToString();
            IsFirstTimeScheduler = "false";
            CheckNotifyFlag = "false";
            Stage = UpdateTaskStage.idle.ToString();
            AppName = null;
            IsLaunchVantage = false;
            SessionId = "0";
            HistoryUpdated = false;
            CachedInstallPercent = 0;
            checkForUpdatesResult = null;
            UpdateStatusList = null;
        }
    }

    /// <summary>The descriptor files of the repository folder.</summary>
    public static class PackageRepository
    {
        public static Update[] AllUpdates()
        {
            var folder = EnvironmentManager.RepositoryFolder;
            if (!Directory.Exists(folder))
            {
                return new Update[0];
            }
            return Directory.GetFiles(folder, "*.xml").OrderBy(f => f).Select(Update.Load).Select(DataBase.Instance.GetUpdate).ToArray();
        }
    }

    /// <summary>JSON file of the engine's data folder, read and written whole.</summary>
    internal static class JsonStore
    {
        public static T Read<T>(string name) where T : new()
        {
            var path = Path.Combine(EnvironmentManager.GetAppDataFolder(), name);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public static void Write(string name, object value) =>
            File.WriteAllText(Path.Combine(EnvironmentManager.GetAppDataFolder(), name), JsonConvert.SerializeObject(value, Formatting.Indented));
    }

    /// <summary>The updates that the last search found (by package id, with their descriptor path).</summary>
    public class PluginDataBase
    {
        private const string FileName = "PluginDataBase.json";

        public static PluginDataBase Instance { get; } = new PluginDataBase();

        private class Data
        {
            public Dictionary<string, string> Descriptors { get; set; } = new Dictionary<string, string>();
            public long LastCheck { get; set; }
        }

        public void GetPluginDataBase(ref Dictionary<string, Update> byId, ref Dictionary<Update, string> byUpdate)
        {
            foreach (var entry in JsonStore.Read<Data>(FileName).Descriptors.Where(e => File.Exists(e.Value)))
            {
                var update = DataBase.Instance.GetUpdate(Update.Load(entry.Value));
                byId[entry.Key] = update;
                byUpdate[update] = entry.Key;
            }
        }

        public void SavePluginDatabase(Dictionary<string, Update> byId, Dictionary<Update, string> byUpdate)
        {
            var data = JsonStore.Read<Data>(FileName);
            data.Descriptors = byId.ToDictionary(e => e.Key, e => Path.Combine(e.Value.LocalPath, e.Value.FileName));
            JsonStore.Write(FileName, data);
        }

        public void SaveCheckUpdateHistoy()
        {
            var data = JsonStore.Read<Data>(FileName);
            data.LastCheck = DateTime.Now.ToBinary();
            JsonStore.Write(FileName, data);
        }

        public long GetCheckUpdateHistoys() => JsonStore.Read<Data>(FileName).LastCheck;
    }

    /// <summary>The engine's status database: status and install date of each update by id.</summary>
    public class DataBase
    {
        private const string FileName = "UpdateStatus.json";

        public static DataBase Instance { get; } = new DataBase();

        /// <summary>Set while a session may clear the database; the stand-in keeps it.</summary>
        public static bool bClear { get; set; }

        private class Entry
        {
            public UpdateStatus Status { get; set; }
            public long InstallDate { get; set; }
        }

        /// <summary>The update with the status and install date the database holds for it.</summary>
        public Update GetUpdate(Update update)
        {
            if (update != null && JsonStore.Read<Dictionary<string, Entry>>(FileName).TryGetValue(update.Id, out var entry))
            {
                update.Status = entry.Status;
                update.InstallDate = entry.InstallDate;
            }
            return update;
        }

        public void ChangeStatus(Update update, UpdateStatus status)
        {
            update.Status = status;
            Change(update, e => e.Status = status);
        }

        public void ChangeInstallDate(Update update, bool clear)
        {
            if (clear)
            {
                update.InstallDate = 0;
            }
            else if (update.InstallDate == 0)
            {
                update.InstallDate = DateTime.Now.Ticks;
            }
            Change(update, e => e.InstallDate = update.InstallDate);
        }

        private void Change(Update update, Action<Entry> change)
        {
            lock (this)
            {
                var all = JsonStore.Read<Dictionary<string, Entry>>(FileName);
                if (!all.TryGetValue(update.Id, out var entry))
                {
                    all[update.Id] = entry = new Entry { Status = update.Status, InstallDate = update.InstallDate };
                }
                change(entry);
                JsonStore.Write(FileName, all);
            }
        }

        /// <summary>The known updates (repository descriptors) with the given status.</summary>
        public Update[] GetUpdatesByStatus(UpdateStatus status) => PackageRepository.AllUpdates().Where(u => u.Status == status).ToArray();
    }

    public static class SystemStateManager
    {
        private const string BootFile = "LastBoot.txt";

        /// <summary>
        /// True when the system started after the engine last noted the boot time (the first call
        /// of each process notes it).
        /// </summary>
        public static bool IsSystemRestarted()
        {
            if (restarted == null)
            {
                var path = Path.Combine(EnvironmentManager.GetAppDataFolder(), BootFile);
                var boot = DateTime.Now.AddMilliseconds(-System.Environment.TickCount).ToString("yyyy-MM-dd HH:mm");
                restarted = File.Exists(path) && File.ReadAllText(path) != boot;
                File.WriteAllText(path, boot);
            }
            return restarted.Value;
        }

        private static bool? restarted;
    }
}

namespace Tvsu.Engine.Process
{
    public class PackageInstallerProcess
    {
        /// <summary>Installer return codes that mean the user cancelled (1602, 1223).</summary>
        public static bool MatchCancelCondition(int returnCode, Update update) => returnCode == 1602 || returnCode == 1223;

        /// <summary>Marks an update whose session failed as cancelled in the status database.</summary>
        public void CancelUpdate(Update update)
        {
            if (update.Status != UpdateStatus.Installed)
            {
                DataBase.Instance.ChangeStatus(update, UpdateStatus.Cancelled);
            }
        }

        /// <summary>Updates left downloaded but not installed count as found again.</summary>
        public void ChangePendingStatus()
        {
            foreach (var update in DataBase.Instance.GetUpdatesByStatus(UpdateStatus.NotInstalled))
            {
                DataBase.Instance.ChangeStatus(update, UpdateStatus.NeverChecked);
            }
        }
    }
}
