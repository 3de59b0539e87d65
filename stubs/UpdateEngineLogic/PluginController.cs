// Stand-in for the update engine's controller (Tvsu.Logic.PluginController) and its progress types:
// a search reads the package descriptors of the repository folder (EnvironmentManager.RepositoryFolder;
// an empty or missing folder finds no updates) and keeps those not installed yet; download copies a
// package's installer files that lie on this machine into session/Repository/<id>; install records
// the package as installed in the status database. Each step moves the package's status in the
// session task list (part 016), which writes the history when the session ends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvt.FileDownloader;
using Tvt.Util.Enum;
using Tvt.XmlPackageProcessor;

namespace Tvsu.Logic
{
    public class ProgressThread
    {
        public enum ResultStatus : uint
        {
            Success = 0, StatusSuccess = 0, SUCCESS = 0, Completed = 0,
            StatusNoUpdate = 1, NoAvailableUpdate = 1, NoData = 1,
            StatusCommonError = 2, UNKNOWN_ERROR = 2, Exception = 2,
            StatusDownloadTimeOut = 3,
            StatusNetTimeout = 4,
            StatusNetAuthFailed = 5,
            AvailableDriverPackReady = 6,
            InstallCanceled = 7,
            CheckCanceling = 8,
            GetList_Failed = 9,
            GetList_Canceled = 10,
            RebootCancel = 11,
            SomethingFailed = 12
        }

        public enum ThreadStatus { OK, Running, Stopped, Cancelled, CancelButtonHasBeenPressed }
    }

    public class SEARCH_PROGRESS_INFO
    {
        public int CurrentStep { get; set; }
        public int Percentage { get; set; }
    }

    public enum CURRENT_ACTION_TYPE { DOWNLOAD, INSTALL }

    public class DOWNLOAD_PROGRESS
    {
        public long DownloadSize { get; set; }
        public long TotalSize { get; set; }
        public int TotalNumber { get; set; }
        public int Percentage { get; set; }
    }

    public class INSTALL_PROGRESS
    {
        public string PackageID { get; set; }
        public int DownloadNumber { get; set; }
        public int TotalNumber { get; set; }
        public int Percentage { get; set; }
    }

    public class DOWNLOAD_AND_INSTALL_PROGRESS_INFO
    {
        public CURRENT_ACTION_TYPE CurrentActionType { get; set; }
        public DOWNLOAD_PROGRESS DownloadProgress { get; set; }
        public INSTALL_PROGRESS InstallProgress { get; set; }
    }

    public delegate void pluginsearchprogressDelegate(SEARCH_PROGRESS_INFO info);

    public delegate void plugindownloadandinstallprogressDelegate(DOWNLOAD_AND_INSTALL_PROGRESS_INFO info);

    public class PluginController
    {
        public static PluginController Instance { get; } = new PluginController();

        private Update[] updates = new Update[0];
        private string exceptionMessage = string.Empty;
        private volatile string running;
        private volatile bool cancelRequested;
        private readonly ManualResetEventSlim notPaused = new ManualResetEventSlim(true);

        public Update[] UpdateDetails() => updates;

        public string ExceptionMessage() => exceptionMessage;

        public Task<ProgressThread.ResultStatus> SearchUpdates(pluginsearchprogressDelegate progress, ExecuteType executeType, bool filter)
        {
            return Task.Run(() =>
            {
                running = "Search";
                cancelRequested = false;
                exceptionMessage = string.Empty;
                try
                {
                    var found = new List<Update>();
                    var folder = EnvironmentManager.RepositoryFolder;
                    var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.xml").OrderBy(f => f).ToArray() : new string[0];
                    for (int i = 0; i < files.Length; i++)
                    {
                        if (cancelRequested)
                        {
                            return ProgressThread.ResultStatus.GetList_Canceled;
                        }
                        var update = DataBase.Instance.GetUpdate(Update.Load(files[i]));
                        if (update.Status != UpdateStatus.Installed && update.GetDetectVersion() != update.Package.Version)
                        {
                            update.LoadUpdateDetector(false);
                            found.Add(update);
                        }
                        progress?.Invoke(new SEARCH_PROGRESS_INFO { CurrentStep = i + 1, Percentage = (i + 1) * 100 / files.Length });
                    }
                    updates = found.ToArray();
                    return updates.Length > 0 ? ProgressThread.ResultStatus.StatusSuccess : ProgressThread.ResultStatus.StatusNoUpdate;
                }
                catch (Exception e)
                {
                    exceptionMessage = e.Message;
                    return ProgressThread.ResultStatus.StatusCommonError;
                }
                finally
                {
                    running = null;
                }
            });
        }

        /// <summary>Cancels the running search, download or install ("CloseUI" cancels whatever runs).</summary>
        public bool Cancel(string what)
        {
            var current = running;
            if (current == null || (what != "CloseUI" && what != current && !(what == "Download" && current == "Install")))
            {
                return false;
            }
            cancelRequested = true;
            notPaused.Set();
            return true;
        }

        public bool PauseDownload()
        {
            if (running != "Download")
            {
                return false;
            }
            notPaused.Reset();
            return true;
        }

        public bool ResumeDownload()
        {
            if (running != "Download" || notPaused.IsSet)
            {
                return false;
            }
            notPaused.Set();
            return true;
        }

        public Task<ProgressThread.ThreadStatus> DownLoadAndInstallUpdates(Update[] downloadAndInstall, Update[] downloadOnly, plugindownloadandinstallprogressDelegate progress)
        {
            return Task.Run(() =>
            {
                cancelRequested = false;
                var tasks = UpateTaskListDataBase.Instance;
                var all = (downloadAndInstall ?? new Update[0]).Concat(downloadOnly ?? new Update[0]).ToArray();
                var downloaded = new List<Update>();
                try
                {
                    running = "Download";
                    for (int i = 0; i < all.Length; i++)
                    {
                        notPaused.Wait();
                        if (cancelRequested)
                        {
                            break;
                        }
                        var update = all[i];
                        var isInstall = i < (downloadAndInstall?.Length ?? 0);
                        if (isInstall)
                        {
                            tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.downloading);
                        }
                        var ok = Download(update);
                        progress?.Invoke(new DOWNLOAD_AND_INSTALL_PROGRESS_INFO
                        {
                            CurrentActionType = CURRENT_ACTION_TYPE.DOWNLOAD,
                            DownloadProgress = new DOWNLOAD_PROGRESS { DownloadSize = all.Take(i + 1).Sum(u => u.DownloadSize), TotalSize = all.Sum(u => u.DownloadSize), TotalNumber = all.Length, Percentage = (i + 1) * 100 / all.Length }
                        });
                        if (!ok)
                        {
                            update.InstallDate = DateTime.Now.Ticks;
                            DataBase.Instance.ChangeStatus(update, UpdateStatus.DOWNLOAD_FAILED);
                            tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.downloadfailed);
                            continue;
                        }
                        DataBase.Instance.ChangeStatus(update, UpdateStatus.NotInstalled);
                        if (isInstall)
                        {
                            tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.pendinginstall);
                            downloaded.Add(update);
                        }
                    }

                    running = "Install";
                    for (int i = 0; i < downloaded.Count && !cancelRequested; i++)
                    {
                        var update = downloaded[i];
                        tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.installing);
                        var needsReboot = update.Package.Reboot != null && update.Package.Reboot.Type != RebootType.NoReboot;
                        update.InstallDate = DateTime.Now.Ticks;
                        DataBase.Instance.ChangeInstallDate(update, false);
                        DataBase.Instance.ChangeStatus(update, needsReboot ? UpdateStatus.InstalledNeedReboot : UpdateStatus.Installed);
                        progress?.Invoke(new DOWNLOAD_AND_INSTALL_PROGRESS_INFO
                        {
                            CurrentActionType = CURRENT_ACTION_TYPE.INSTALL,
                            InstallProgress = new INSTALL_PROGRESS { PackageID = update.Id, DownloadNumber = i + 1, TotalNumber = downloaded.Count, Percentage = (i + 1) * 100 / downloaded.Count }
                        });
                        tasks.ChangeUpdateTaskStatus(update.Id, UpdateTaskStatus.installed, needsReboot);
                    }

                    if (cancelRequested)
                    {
                        foreach (var item in (tasks.GetUpdateStatusList() ?? new UpdateStatusItem[0]).Where(t => tasks.IsPendingStatus(t.Status)))
                        {
                            tasks.ChangeUpdateTaskStatus(item.PackageID, UpdateTaskStatus.canceled);
                        }
                        return ProgressThread.ThreadStatus.Cancelled;
                    }
                    return ProgressThread.ThreadStatus.OK;
                }
                finally
                {
                    running = null;
                    notPaused.Set();
                }
            });
        }

        /// <summary>Copies the package's installer files that lie on this machine; a missing one fails the download.</summary>
        private static bool Download(Update update)
        {
            var target = Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "Repository", update.Id);
            foreach (FileToDownloadBean file in update.GetInstallerFiles())
            {
                var source = Path.IsPathRooted(file.ServerPath) ? file.ServerPath : Path.Combine(update.LocalPath, file.ServerPath);
                if (!File.Exists(source))
                {
                    return false;
                }
                Directory.CreateDirectory(target);
                File.Copy(source, Path.Combine(target, Path.GetFileName(source)), true);
            }
            return true;
        }
    }
}
