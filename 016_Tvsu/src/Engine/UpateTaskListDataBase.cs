/*
 * Keeps one shared task list of update packages and their statuses in memory and mirrors it to an
 * XML file in the app data session folder, so an update session survives process exits and
 * restarts. The Instance property creates the object lazily under a lock and loads the file. Each
 * mutating method edits the shared _UpdateTaskListInfo and then rewrites the whole file through
 * SaveUpdteTaskListDatabase. A session starts with one of the Creat/Create methods, which first
 * discard an idle list, and advances through ChangeUpdateTaskStatus until no item is pending. At
 * that point the stage becomes idle and OnSessionFinished writes history, dock WMI data and
 * install metrics. After a restart, BeginToDetectInstall re-runs package detection to settle items
 * left mid-install, and CheckAndNotify may show a toast at most once per list.
 */
using Common.tvt_util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Tvsu.Beans;
using Tvsu.Egather;
using Tvsu.Engine.Process;
using Tvsu.Environment;
using Tvsu.Gur;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.WMI;
using Tvsu.WMI.Dock;
using Tvt.FileDownloader;
using Tvt.Util;

namespace Tvsu.Engine
{
    /// <summary>
    /// Most public methods catch and log every exception, so callers get a default value or an
    /// unchanged list rather than an error. No method here takes a lock, so the only
    /// synchronisation is around creating the instance.
    /// </summary>
    public class UpateTaskListDataBase
    {
        /// <summary>
        /// Process-wide guard set by BeginToDetectInstall so that detection runs at most once per
        /// process; nothing shown here sets it back to false.
        /// </summary>
        public static bool IsDetectInstallFlag = false;
        /// <summary>
        /// Created lazily by Instance. BeginToDetectInstall works on this object, not on the object
        /// it is called on.
        /// </summary>
        private static UpateTaskListDataBase instance = null;
        private static TvsuLogger tvsuLogger = TvsuLogger.Instance;
        /// <summary>
        /// Guards only the creation of instance; reads and writes of the task list itself are not
        /// locked.
        /// </summary>
        public static readonly object isInstanceLock = new object();
        /// <summary>
        /// In-memory copy of the task list file. It is null when the file was absent or unreadable
        /// at load, or after InitUpdateTaskList drops it, and many getters treat null as an idle,
        /// empty session.
        /// </summary>
        private UpateTaskListInfo _UpdateTaskListInfo;
        /// <summary>
        /// Registry key whose existence CheckAndNotify requires before it shows the post-install
        /// toast.
        /// </summary>
        private const string CompanionKeyPath = @"HKEY_CURRENT_USER\SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppContainer\Storage\E046963F.EvritraCompanion_k1h2ywk1493x8";
        /// <summary>
        /// Each instance computes this path once, as session\UpdateTaskList.xml under the app data
        /// folder; every load, save and delete uses it.
        /// </summary>
        private string UpdateTaskListXmlPath = EnvironmentManager.GetAppDataFolder() + "session\\UpdateTaskList.xml";

        /// <summary>
        /// Loads nothing. Only Instance calls InitUpdateTaskListDataBase, so an object made with
        /// new starts with no task list.
        /// </summary>
        public UpateTaskListDataBase()
        {
        }

        public static UpateTaskListDataBase Instance
        {
            get
            {
                lock (UpateTaskListDataBase.isInstanceLock)
                {
                    // The first caller creates the object and loads the file while holding the
                    // lock, so concurrent callers wait and then receive the same loaded object.
                    if (UpateTaskListDataBase.instance == null)
                    {
                        UpateTaskListDataBase.tvsuLogger.Info("Start UpateTaskListDataBase Instance init");
                        UpateTaskListDataBase.instance = new UpateTaskListDataBase();
                        UpateTaskListDataBase.instance.InitUpdateTaskListDataBase();
                        UpateTaskListDataBase.tvsuLogger.Info("End UpateTaskListDataBase Instance init");
                    }

                    return UpateTaskListDataBase.instance;
                }
            }
        }

        /// <summary>
        /// Returns the app name stored in the task list. When no list is loaded or its AppName is
        /// null or empty, it falls back to EnvironmentUtilities.AutoUpdateCurrentAppName.
        /// </summary>
        public string CurrentAppName
        {
            get
            {
                var appName = GetUpdateTaskAppName();
                if (string.IsNullOrEmpty(appName))
                    appName = EnvironmentUtilities.AutoUpdateCurrentAppName;
                return appName;
            }
        }

        /// <summary>
        /// Init Update Task List Data Base
        /// </summary>
        public void InitUpdateTaskListDataBase()
        {
            try
            {
                tvsuLogger.Info("InitUpdateTaskListDataBase from file: " + UpdateTaskListXmlPath);
                // A missing file leaves _UpdateTaskListInfo as it was, which is null on a fresh
                // instance.
                if (File.Exists(UpdateTaskListXmlPath))
                {
                    // The file is opened read-only with read sharing, so other readers can open it
                    // at the same time, but a writer holding it open makes this open fail into the
                    // catch.
                    using (var fs = System.IO.File.Open(UpdateTaskListXmlPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // DTDs are ignored and no resolver is set, so no external entity or DTD is
                        // fetched. Invalid characters are tolerated and insignificant whitespace
                        // is dropped before deserializing.
                        var xmlReaderSettings = new XmlReaderSettings()
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true,
                        };

                        using (XmlReader xmlReader = XmlReader.Create(fs, xmlReaderSettings))
                        {
                            var xDDoc = XDocument.Load(xmlReader);

                            // Serializer.Deserialize takes XML text, so the parsed document is
                            // turned back into a string first. A parse or deserialize failure goes
                            // to the catch, which keeps the previous value and only logs the
                            // message.
                            _UpdateTaskListInfo = Serializer.Deserialize<UpateTaskListInfo>(xDDoc.ToString());
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("InitUpdateTaskListDataBase exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Runs only after SystemStateManager reports a restart. It first re-detects installs,
        /// which may move the stage to idle, and then calls CheckAndNotify so that a toast can
        /// follow the statuses just settled.
        /// </summary>
        public void BeginToDetectInstall(detectInstallProgressDelegate detectInstallDelegate)
        {
            if (!SystemStateManager.IsSystemRestarted())
            {
                return;
            }

            // If Instance has never been read, nothing happens and the flag stays false, so a
            // later call can still run detection.
            if (instance != null && !IsDetectInstallFlag)
            {
                IsDetectInstallFlag = true;
                instance.ChangeStatusByDetectInstall(detectInstallDelegate);
                instance.CheckAndNotify();
            }
        }

        /// <summary>
        /// Maps stored status names to the hyphenated forms used in responses; for example
        /// "pendingdownload" gives "pending-download". Any other input, including
        /// "manuallyCancelled" or null, yields an empty string.
        /// </summary>
        public static string GetStatusStringForResponse(string status)
        {
            var getstatus = string.Empty;
            switch (status)
            {
                case "pendingdownload":
                    getstatus = "pending-download";
                    break;
                case "downloading":
                    getstatus = "downloading";
                    break;
                case "downloaded":
                    getstatus = "downloaded";
                    break;
                case "downloadfailed":
                    getstatus = "download-failed";
                    break;
                case "pendinginstall":
                    getstatus = "pending-install";
                    break;
                case "installing":
                    getstatus = "installing";
                    break;
                case "pendingdetectinstall":
                    getstatus = "pending-detectinstall";
                    break;
                case "installed":
                    getstatus = "installed";
                    break;
                case "installfailed":
                    getstatus = "install-failed";
                    break;
                case "canceled":
                    getstatus = "canceled";
                    break;
                case "IgnoredDueToACNotPlugged":
                    getstatus = "IgnoredDueToACNotPlugged";
                    break;
            }

            return getstatus;
        }

        /// <summary>
        /// Uses the same test as IsPendingStatus but also treats pendingdetectinstall as not
        /// pending, so it selects items that still need download or install work. Unknown or null
        /// statuses count as pending.
        /// </summary>
        public bool IsPendingStatusExcludePendingDetectInstall(string status)
        {
            if (status != UpdateTaskStatus.downloadfailed.ToString()
                && status != UpdateTaskStatus.installed.ToString()
                && status != UpdateTaskStatus.installfailed.ToString()
                && status != UpdateTaskStatus.canceled.ToString()
                && status != UpdateTaskStatus.manuallyCancelled.ToString()
                && status != UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString()
                && status != UpdateTaskStatus.pendingdetectinstall.ToString())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// An item is pending unless its status is one of the six terminal names checked here.
        /// pendingdetectinstall, pendingdownload, downloading and any unrecognised string therefore
        /// all count as pending.
        /// </summary>
        public bool IsPendingStatus(string status)
        {
            if (status != UpdateTaskStatus.downloadfailed.ToString()
                && status != UpdateTaskStatus.installed.ToString()
                && status != UpdateTaskStatus.installfailed.ToString()
                && status != UpdateTaskStatus.canceled.ToString()
                && status != UpdateTaskStatus.manuallyCancelled.ToString()
                && status != UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the stage is not idle, at least one item is in pendingdetectinstall, and
        /// no other pending status exists. For statuses [installed, pendingdetectinstall] it
        /// returns true; adding a pendinginstall item makes it false, and a list with only finished
        /// items also gives false.
        /// </summary>
        public bool IsOnlyExistPendingDetectInstallPendingStatus()
        {
            bool isOnlyExistPendingDetectInstall = false;
            bool isExistPendingStatusExcludePendingDetectInstall = false;
            bool isExistpendingdetectinstall = false;

            if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
            {
                // An idle list means the session already closed, so nothing can be left awaiting
                // detection.
                if (UpdateTaskStage.idle.ToString() != _UpdateTaskListInfo.Stage)
                {
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        UpdateStatusItem item = _UpdateTaskListInfo.UpdateStatusList[i];
                        if (IsPendingStatus(item.Status))
                        {
                            if (item.Status == UpdateTaskStatus.pendingdetectinstall.ToString())
                            {
                                isExistpendingdetectinstall = true;
                            }
                            else
                            {
                                isExistPendingStatusExcludePendingDetectInstall = true;
                            }
                        }
                    }

                    isOnlyExistPendingDetectInstall = !isExistPendingStatusExcludePendingDetectInstall && isExistpendingdetectinstall;
                }
            }
            return isOnlyExistPendingDetectInstall;
        }

        /// <summary>
        /// Settles items after a restart by re-running each package's detection through GUR2. Items
        /// already finished or in pendingdetectinstall go to detectInstallArray; items still
        /// waiting for download or install go to waitingDetectInstallArray. Progress goes through
        /// the delegate at 0, 8 and 36 percent, after each item of the first list, and at 100 only
        /// if the stage ends idle; isReportProgress is passed along unchanged with every report.
        /// </summary>
        private void ChangeStatusByDetectInstall(detectInstallProgressDelegate detectInstallDelegate)
        {
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    if (UpdateTaskStage.idle.ToString() != _UpdateTaskListInfo.Stage)
                    {
                        // Computed once, before any status changes, so it reflects the list as it
                        // was loaded.
                        bool isReportProgress = IsOnlyExistPendingDetectInstallPendingStatus();

                        tvsuLogger.Info("Start detect install! Is report detect install progress:" + isReportProgress.ToString());

                        int detectPercent = 0;
                        int progressDetectPercent = 0;

                        UpdateHistory.UpdateHistoryManager UpdateHistoryManager = new UpdateHistory.UpdateHistoryManager();

                        ArrayList detectInstallArray = new ArrayList();
                        ArrayList waitingDetectInstallArray = new ArrayList();

                        detectInstallDelegate(detectPercent, isReportProgress);

                        Dictionary<string, Beans.Update> xmlKeyToUpdateDict = new Dictionary<string, Beans.Update>();
                        Dictionary<Beans.Update, string> UpdateToXmlKeyDict = new Dictionary<Beans.Update, string>();
                        // Both dictionaries are filled by the plugin database. Only
                        // xmlKeyToUpdateDict is used here, looked up by each item's PackageID.
                        PluginDataBase.Instance.GetPluginDataBase(ref xmlKeyToUpdateDict, ref UpdateToXmlKeyDict);
                        foreach (UpdateStatusItem taskItem in _UpdateTaskListInfo.UpdateStatusList)
                        {
                            // installed and installfailed items are detected again as well, so a
                            // result recorded before the restart can be overturned by what
                            // detection finds now.
                            if (UpdateTaskStatus.installed.ToString() == taskItem.Status
                                                || UpdateTaskStatus.installfailed.ToString() == taskItem.Status
                                                || UpdateTaskStatus.pendingdetectinstall.ToString() == taskItem.Status)
                            {
                                if (xmlKeyToUpdateDict.ContainsKey(taskItem.PackageID))
                                {
                                    try
                                    {
                                        // Copies the stored install date onto the plugin's Update
                                        // object. If the lookup throws, the item is still queued
                                        // with whatever date it already had.
                                        var dbUpdate = DataBase.Instance.GetUpdate(xmlKeyToUpdateDict[taskItem.PackageID]);
                                        xmlKeyToUpdateDict[taskItem.PackageID].InstallDate = dbUpdate.InstallDate;
                                    }
                                    catch (Exception ex)
                                    {
                                        tvsuLogger.Info("GetUpdate exception! " + ex.Message);
                                    }
                                    // The queued object is the shared entry from the plugin
                                    // dictionary, so later changes to it, such as InstallDate, act
                                    // on that entry.
                                    detectInstallArray.Add(xmlKeyToUpdateDict[taskItem.PackageID]);
                                }
                                else
                                {
                                    // A finished item without a plugin entry is only logged and
                                    // keeps its status.
                                    tvsuLogger.Info(string.Format("Update {0} can't found! status: {1}", taskItem.PackageID, taskItem.Status));
                                }
                            }
                            else if (IsPendingStatusExcludePendingDetectInstall(taskItem.Status))
                            {
                                if (xmlKeyToUpdateDict.ContainsKey(taskItem.PackageID))
                                {
                                    try
                                    {
                                        var dbUpdate = DataBase.Instance.GetUpdate(xmlKeyToUpdateDict[taskItem.PackageID]);
                                        xmlKeyToUpdateDict[taskItem.PackageID].InstallDate = dbUpdate.InstallDate;
                                    }
                                    catch (Exception ex)
                                    {
                                        tvsuLogger.Info("GetUpdate exception! " + ex.Message);
                                    }
                                    waitingDetectInstallArray.Add(xmlKeyToUpdateDict[taskItem.PackageID]);
                                }
                                else
                                {
                                    tvsuLogger.Info(string.Format("Update {0} can't found! status: {1}", taskItem.PackageID, taskItem.Status));
                                    ChangeUpdateTaskStatus(taskItem.PackageID, UpdateTaskStatus.installfailed);
                                }
                            }
                        }

                        // Sorting is done; the fixed steps 8 and 36 mark the end of sorting and
                        // the setup of the detector.
                        detectPercent = 8;
                        detectInstallDelegate(detectPercent, isReportProgress);

                        if (detectInstallArray.Count > 0 || waitingDetectInstallArray.Count > 0)
                        {

                            // One GUR2 object is reused for every update, with its descriptor and
                            // parser set again before each DetectInstall.
                            GUR2 gur2 = new GUR2();
                            EgatherParser eGather = EgatherManager.Egather;
                            detectPercent = 36;
                            detectInstallDelegate(detectPercent, isReportProgress);

                            foreach (Beans.Update update in detectInstallArray)
                            {
                                // The process-wide working directory is switched to the package
                                // folder for each detection and put back afterwards.
                                string curDir = System.Environment.CurrentDirectory;
                                System.Environment.CurrentDirectory = update.LocalPath;
                                gur2.SetXmlDescriptor(update);
                                gur2.EGatherParser = eGather;
                                if (gur2.DetectInstall())
                                {
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is success:", update.Id));
                                    // Moves the item to installed. For an item recorded as
                                    // installfailed this is allowed, because both are finished
                                    // statuses.
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installed);

                                    // History, the update database and the task list each get the
                                    // same outcome, so all three agree after the restart.
                                    UpdateHistoryManager.SaveUpdateHistory(update, "InstallSuccess");

                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_SUCCESSFUL);
                                    // After a success, everything in the package folder except the
                                    // files listed by FillArrayList is deleted.
                                    ArrayList list = new ArrayList();
                                    FillArrayList(list, update);
                                    CleanFolder(update.LocalPath, list);
                                }
                                else
                                {
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is failure:", update.Id));
                                    // A failed detection moves the item to installfailed even if
                                    // it had been installed, and no folder cleanup happens.
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installfailed);

                                    UpdateHistoryManager.SaveUpdateHistory(update, "InstallFailed");

                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                                }

                                System.Environment.CurrentDirectory = curDir;

                                progressDetectPercent++;
                                detectPercent = detectPercent + (progressDetectPercent / detectInstallArray.Count) * 56;
                                detectInstallDelegate(detectPercent, isReportProgress);
                            }

                            // Items in this list never change the progress percentage.
                            foreach (Beans.Update update in waitingDetectInstallArray)
                            {
                                string curDir = System.Environment.CurrentDirectory;
                                System.Environment.CurrentDirectory = update.LocalPath;
                                gur2.SetXmlDescriptor(update);
                                gur2.EGatherParser = eGather;
                                if (gur2.DetectInstall())
                                {
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is success:", update.Id));
                                    // A successful detection with no stored install date gets the
                                    // current time, written to the database before the status
                                    // change.
                                    if (update.InstallDate == 0)
                                    {
                                        update.InstallDate = DateTime.Now.Ticks;
                                        DataBase.Instance.ChangeInstallDate(update, false);
                                    }
                                    ChangeUpdateTaskStatus(update.Package.Id, UpdateTaskStatus.installed);

                                    UpdateHistoryManager.SaveUpdateHistory(update, "InstallSuccess");

                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_SUCCESSFUL);
                                }
                                else
                                {
                                    DataBase.Instance.ChangeStatus(update, UpdateStatus.INSTALL_FAILED);
                                    tvsuLogger.Info(string.Format("Update {0} detect install result is failure:", update.Id));
                                }

                                System.Environment.CurrentDirectory = curDir;
                            }
                        }

                        // The stage is idle here only if the ChangeUpdateTaskStatus calls above
                        // left no pending item.
                        if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                        {
                            detectInstallDelegate(100, isReportProgress);
                        }

                        // History is exported to WMI only when this environment check passes;
                        // OnSessionFinished applies the same check.
                        if (EnvironmentUtilities.IsVantageLEInstalled())
                        {
                            UpdateHistoryManager.ExportUpdateHistoryToWmi();
                        }

                        tvsuLogger.Info("End detect install!");
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("ChangeStatusByDetectInstall exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the keep list for CleanFolder from external, license, readme and descriptor
        /// files. Installer files are added only when KeepInstallerFile is "yes" in any letter
        /// case. Stored paths have doubled backslashes collapsed to single ones.
        /// </summary>
        private void FillArrayList(ArrayList list, Beans.Update upd)
        {
            foreach (FileToDownloadBean external in upd.GetExternalFiles())
            {
                if (!list.Contains(external.LocalPath))
                {
                    list.Add(external.LocalPath.Replace(@"\\", @"\"));
                }
            }
            // ToUpper makes "Yes", "yes" and "YES" all keep installer files; any other value lets
            // CleanFolder delete them.
            if (EnvironmentManager.Instance.KeepInstallerFile.ToUpper() == "YES")
            {
                foreach (FileToDownloadBean installerFile in upd.GetInstallerFiles())
                {
                    if (!list.Contains(installerFile.LocalPath))
                    {
                        list.Add(installerFile.LocalPath.Replace(@"\\", @"\"));
                    }
                }
            }
            foreach (FileToDownloadBean license in upd.GetLicenseFiles())
            {
                if (!list.Contains(license.LocalPath))
                {
                    list.Add(license.LocalPath.Replace(@"\\", @"\"));
                }
            }
            foreach (FileToDownloadBean readme in upd.GetReadmeFiles())
            {
                if (!list.Contains(readme.LocalPath))
                {
                    list.Add(readme.LocalPath.Replace(@"\\", @"\"));
                }
            }
            foreach (FileToDownloadBean descriptor in upd.GetXmlDescriptorFile())
            {
                if (!list.Contains(descriptor.LocalPath))
                {
                    list.Add(descriptor.LocalPath.Replace(@"\\", @"\"));
                }
            }
        }

        /// <summary>
        /// Deletes every subfolder, and every file not in arrList, from dir, but only when dir sits
        /// directly under a session\Repository folder. For dir "C:\data\session\Repository\abc\"
        /// the trailing separator is removed and the last segment "abc" is taken; the check finds
        /// "session\Repository\abc", so cleaning proceeds. For "C:\data\abc" it returns without
        /// deleting anything.
        /// </summary>
        private void CleanFolder(string dir, ArrayList arrList)
        {
            string path = dir.Replace(@"\\", @"\");
            if (path.EndsWith(@"\"))
            {
                path = path.Substring(0, path.Length - 1);
            }
            string repostiryId = path.Substring(path.LastIndexOf(@"\") + 1);
            // The containment test runs on the original dir, not on the normalised path.
            if (!dir.Contains("session\\Repository\\" + repostiryId))
            {
                return;
            }
            // Subfolders are removed whatever they contain; each failure is swallowed so that one
            // locked item does not stop the rest.
            string[] subDirs = Directory.GetDirectories(dir);
            if (subDirs != null)
            {
                foreach (string subDir in subDirs)
                {
                    try
                    {
                        DiskUtilities.DeleteDirectory(subDir);
                    }
                    catch
                    {
                    }
                }
            }

            string[] files = Directory.GetFiles(dir);
            if (files != null)
            {
                foreach (string filePath in files)
                {
                    // Matching against arrList is an exact, case-sensitive string comparison with
                    // the paths returned by GetFiles.
                    if (!arrList.Contains(filePath))
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Considers the post-install toast only when the stage is idle and CheckNotifyFlag is
        /// exactly "false". The flag is set to "true" and saved before the statuses are examined,
        /// so each task list is checked at most once, even when no item was installed.
        /// </summary>
        public void CheckAndNotify()
        {
            try
            {
                bool FlagForToast = false;
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                    {
                        tvsuLogger.Info("start to CheckAndNotify! CheckNotifyFlag is " + _UpdateTaskListInfo.CheckNotifyFlag);

                        if ("false" == _UpdateTaskListInfo.CheckNotifyFlag)
                        {
                            _UpdateTaskListInfo.CheckNotifyFlag = "true";

                            // Saving first means a crash or restart after this point cannot repeat
                            // the check for the same list.
                            SaveUpdteTaskListDatabase();

                            for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                            {
                                // A single installed item is enough; failed or cancelled items do
                                // not prevent the toast.
                                if (UpdateTaskStatus.installed.ToString() == _UpdateTaskListInfo.UpdateStatusList[i].Status)
                                {
                                    FlagForToast = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (FlagForToast)
                {
                    tvsuLogger.Info("start to toast after updates installed!");
                    // The toast also needs at least one installed item, the companion registry
                    // key, and an app name equal to "Evritra Vantage". CurrentAppName falls back
                    // when the task list has none.
                    if (SystemContextRegistrySystemManager.IsKeyPathExsit(UpateTaskListDataBase.CompanionKeyPath) && CurrentAppName.Equals("Evritra Vantage"))
                    {
                        NotificationManager.PopupToastMessageAfterInstall();
                    }

                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CheckAndNotify exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file from the in-memory list on every call. With no list loaded
        /// nothing is written and any existing file stays as it is. Write errors are only logged,
        /// so the list in memory and the file can differ afterwards.
        /// </summary>
        public void SaveUpdteTaskListDatabase()
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    XDocument xDDoc = XDocument.Parse(Serializer.Serialize(_UpdateTaskListInfo));
                    // Save creates or overwrites the file; a missing session folder makes it throw
                    // into the catch.
                    xDDoc.Save(UpdateTaskListXmlPath);
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SaveUpdteTaskListDatabase exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Cache package's metric data in task list file, it can be used for sending metric after install is done.
        /// </summary>
        /// <param name="packageID"></param>
        /// <param name="installTime"></param>
        public void CacheMetricData(string packageID, string installTime, string returnCode = "0", string installerExecuted = "false", string installResultDescription = "")
        {
            // Stores the install outcome on the first item whose PackageID matches, so that
            // OnSessionFinished can later send metrics from the saved file. The defaults are
            // return code "0", installer not executed and an empty description. The file is saved
            // even when no item matches.
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {                    
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        // PackageID.Equals is case-sensitive. An item with a null PackageID
                        // throws, and the rest of the list is not searched.
                        if (_UpdateTaskListInfo.UpdateStatusList[i].PackageID.Equals(packageID))
                        {
                            _UpdateTaskListInfo.UpdateStatusList[i].InstallTime = installTime;
                            _UpdateTaskListInfo.UpdateStatusList[i].ReturnCode = returnCode;
                            _UpdateTaskListInfo.UpdateStatusList[i].InstallResultDescription = installResultDescription;
                            _UpdateTaskListInfo.UpdateStatusList[i].InstallerExecuted = installerExecuted;
                            break;
                        }
                    }
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Setting MetricsRecorded to "true" is what stops OnSessionFinished from sending the same
        /// install metric again, for example after a restart.
        /// </summary>
        public void FinishRecordingMetric(string packageID)
        {
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        if (_UpdateTaskListInfo.UpdateStatusList[i].PackageID.Equals(packageID))
                        {                            
                            _UpdateTaskListInfo.UpdateStatusList[i].MetricsRecorded = "true";
                            break;
                        }
                    }
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Writes history only for an idle list whose HistoryUpdated is still false. This covers a
        /// session that went idle without finishing its history, for example when an exception cut
        /// OnSessionFinished short before SetHistoryUpdated.
        /// </summary>
        public void WriteHistoryAfterRestart()
        {
            if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.Stage == UpdateTaskStage.idle.ToString()
                    && _UpdateTaskListInfo.UpdateStatusList != null && !_UpdateTaskListInfo.HistoryUpdated)
            {
                OnSessionFinished();
            }
        }

        /// <summary>
        /// Sets one item's status and then closes the session if nothing is pending: the stage
        /// becomes idle and OnSessionFinished runs before the file is saved. Unless IsRebootUpdate
        /// is true, CheckAndNotify follows, which can show the toast right after the last item
        /// finishes. An unknown PackageId changes nothing but still triggers the finish check and a
        /// save.
        /// </summary>
        public void ChangeUpdateTaskStatus(string PackageId, UpdateTaskStatus Status, bool IsRebootUpdate = false)
        {
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        if (_UpdateTaskListInfo.UpdateStatusList[i].PackageID.Equals(PackageId))
                        {
                            // A refused transition, such as installed back to pendinginstall,
                            // leaves the item unchanged and logs nothing.
                            if (!IsCanChangeStatus(_UpdateTaskListInfo.UpdateStatusList[i].Status, Status.ToString()))
                            {
                                break;
                            }

                            _UpdateTaskListInfo.UpdateStatusList[i].Status = Status.ToString();
                            break;
                        }
                    }

                    // Also true for an empty array, which ends the session at once.
                    bool IsFinishAllTasks = true;
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        if (IsPendingStatus(_UpdateTaskListInfo.UpdateStatusList[i].Status))
                        {
                            IsFinishAllTasks = false;
                            break;
                        }
                    }

                    if (IsFinishAllTasks)
                    {
                        _UpdateTaskListInfo.Stage = UpdateTaskStage.idle.ToString();
                        OnSessionFinished();
                    }

                    // Saving after OnSessionFinished stores the idle stage together with anything
                    // that method changed.
                    SaveUpdteTaskListDatabase();

                    if (!IsRebootUpdate)
                    {
                        CheckAndNotify();
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("ChangeUpdateTaskStatus exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Any move out of a pending status is allowed; from a finished status only another
        /// finished status is allowed. pendinginstall to installed gives true, installfailed to
        /// installed gives true, installed to downloading gives false. Because pendingdetectinstall
        /// counts as pending, it can move to any status.
        /// </summary>
        public bool IsCanChangeStatus(string preStatus, string curStatus)
        {
            if (IsPendingStatus(preStatus))
            {
                return true;
            }

            // Reached only when preStatus is finished, so this amounts to checking that curStatus
            // is finished as well.
            if (!IsPendingStatus(preStatus) && !IsPendingStatus(curStatus))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creat UpdateTaskList file before plugin.search
        /// </summary>
        /// <param name="isFirstTimeScheduler"></param>
        public void CreatUpateTaskListBeforeSchedulerSearch(bool isFirstTimeScheduler)
        {
            try
            {
                // An idle list or a missing file clears the in-memory list. An unfinished session
                // survives, and the block below is then skipped so that session continues
                // unchanged.
                DeleteUpdateTaskListIfIsIdle();

                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();                    
                    // Stored as "true" or "false", the lowercase form that IsFirstTimeScheduler
                    // compares against.
                    _UpdateTaskListInfo.IsFirstTimeScheduler = isFirstTimeScheduler.ToString().ToLower();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    // A "false" flag makes the list eligible for one toast check by CheckAndNotify
                    // once it goes idle.
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.checking.ToString();
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeSchedulerSearch exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Creat UpdateTaskList file before cmd update.  eg,Vantage auto update
        /// </summary>
        /// <param name="appName"></param>
        public void CreatUpateTaskListBeforeCmdAutoUpdate(string appName)
        {
            try
            {
                // Same discard rule as the other creators: only an idle or missing list is
                // replaced.
                DeleteUpdateTaskListIfIsIdle();

                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    // The stored name is what CurrentAppName returns, and CheckAndNotify compares
                    // it before showing the toast.
                    _UpdateTaskListInfo.AppName = appName;
                    // Command-line sessions store false here; GetIsLaunchVantage returns it.
                    _UpdateTaskListInfo.IsLaunchVantage = false;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.cmdchecking.ToString();
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeCmdAutoUpdate exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Send Install Metrics
        /// </summary>
        /// <param name="update"></param>
        /// <param name="installTime"></param>
        /// <param name="status"></param>
        /// <param name="returnCode"></param>
        /// <param name="installerExecuted"></param>
        /// <param name="installResultDescription"></param>
        private void SendInstallMetrics(Beans.Update update, string installTime, string status, string returnCode, string installerExecuted, string installResultDescription)
        {
            // Builds and sends one install event for an update, then marks the item's metric as
            // recorded. An exception before FinishRecordingMetric, such as a non-numeric
            // returnCode on an installfailed item, leaves the item unmarked, so a later
            // OnSessionFinished will try again.
            try
            {
                // Send update metric
                MetricEventFactory.InstallUpdateEventTaskParams instParam = new MetricEventFactory.InstallUpdateEventTaskParams();
                instParam.RepoType = MetricEventFactory.RepositoryType;
                instParam.IsLoggedIn = EnvironmentManager.IsLIDLoggedIn;
                instParam.UpdateId = update.Package.Id;
                instParam.UpdateName = update.Title;
                instParam.UpdateSeverity = update.Package.Severity.Type.ToString();

                string oldVersion = update.GetDetectVersion();
                // An empty detected version is reported as "0".
                instParam.OldVersion = (oldVersion == string.Empty) ? "0" : oldVersion;
                instParam.NewVersion = update.Package.Version;
                // PrivLevel stays unset when no administrator check function is registered.
                if (DllImportWrapper.IsCurrentLoggedUserAdministratorFunc != null)
                    instParam.PrivLevel = DllImportWrapper.IsCurrentLoggedUserAdministratorFunc() ? MetricEventFactory.Constants.PrivLevel.admin.ToString() : MetricEventFactory.Constants.PrivLevel.user.ToString();
                instParam.InstallerExecuted = installerExecuted;
                instParam.VantageVersion = EnvironmentManager.CurrentUapVersion;
                instParam.IsPreloadedSystem = EnvironmentManager.IsPreloadSystem;

                string taskresult = string.Empty;
                string installResultDescriptionMetrices = string.Empty;
                // Maps the task status to a result string. canceled, installed and the AC case map
                // directly; installfailed becomes "Failure-rc=<code>", or
                // "Canceled-rcCancel=<code>" when the package's cancel rule matches. For
                // returnCode "1603" with no matching cancel rule the result is "Failure-rc=1603".
                // Any other status sends an empty result.
                if (status == UpdateTaskStatus.canceled.ToString())
                {
                    taskresult = MetricEventFactory.Constants.TaskResult.Canceled.ToString();
                }
                else if (status == UpdateTaskStatus.installed.ToString())
                {
                    taskresult = MetricEventFactory.Constants.TaskResult.Success.ToString();
                }
                else if (status == UpdateTaskStatus.installfailed.ToString())
                {
                    int rc = 0;
                    // Convert.ToInt32 turns a null returnCode into 0 and throws on text that is
                    // not a number.
                    rc = Convert.ToInt32(returnCode);
                    taskresult = MetricEventFactory.Constants.TaskResult.Failure.ToString() + "-rc=" + rc.ToString();
                    if (PackageInstallerProcess.MatchCancelCondition(rc, update))
                    {
                        taskresult = MetricEventFactory.Constants.TaskResult.Canceled.ToString() + "-rcCancel=" + rc.ToString();
                    }

                    // Only failures carry the description into the metric.
                    installResultDescriptionMetrices = installResultDescription;
                }
                else if (status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                {
                    taskresult = MetricEventFactory.Constants.TaskResult.IgnoredDueToACNotPlugged.ToString();
                }
               
                // The launch mode saved when the list was created is used when present, so metrics
                // sent after a restart keep the mode of the original session.
                NewMetricCollection.InstallUpdate(string.IsNullOrEmpty(_UpdateTaskListInfo?.LaunchMode) ? MetricEventFactory.LaunchMode : _UpdateTaskListInfo?.LaunchMode, instParam, installTime, taskresult, installResultDescriptionMetrices);
                FinishRecordingMetric(update.Package.Id);

                tvsuLogger.Info("SendInstallMetrics packaged = " + update.Package.Id + ", install status = " + status + ",installResult=" + taskresult + " installTime = " + installTime + "，installerExecuted = " + installerExecuted + ", installResultDescription = " + installResultDescription + "!");

            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SendInstallMetrics exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Updates dock WMI records only when packageID equals the non-empty dock package id held
        /// by DockManagerWMIHelper. Failure statuses record "Failed"; installed records "Success",
        /// writes the new firmware version into the DockDevice and DockInfo entries and clears the
        /// helper; other statuses do nothing. installDate is read as ticks, so 0 prints as the
        /// minimum DateTime.
        /// </summary>
        private void UpdateWMIDockInfo(string packageID, string status, long installDate, string returnCode)
        {
            var dockPackageId = DockManagerWMIHelper.Instance.GetDockPackageID();
            tvsuLogger.Info("UpdateWMIDockInfo enter packageID" + packageID + ", dockPackageId=" + dockPackageId + "!");
            if (packageID == dockPackageId && !string.IsNullOrEmpty(dockPackageId))
            {
                try
                {
                     if (status == UpdateTaskStatus.downloadfailed.ToString()
                        || status == UpdateTaskStatus.installfailed.ToString()
                        || status == UpdateTaskStatus.canceled.ToString()
                        || status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                    {
                        DockManagerWMIHelper.Instance.Update("Failed", returnCode, new DateTime(installDate).ToString());
                    }
                    else if (status == UpdateTaskStatus.installed.ToString())
                    {
                        DockManagerWMIHelper.Instance.Update("Success", returnCode, new DateTime(installDate).ToString());
                        // Without a dock id the WMI device records are skipped, but the helper is
                        // still cleared below.
                        string dockId = DockManagerWMIHelper.Instance.GetDockID();
                        if (!string.IsNullOrEmpty(dockId))
                        {
                            var repo = new CrudWMIRepository<DockDevice>();
                            DockDevice dock = repo.FindById(dockId);
                            tvsuLogger.Info("find dockid dockID " + dock?.DockId + "!");
                            if (dock != null && !string.IsNullOrEmpty(dock.DockId))
                            {
                                dock.FWVersion = DockManagerWMIHelper.Instance.GetNewVersion();
                                // The available version is emptied because the new version is now
                                // installed; a record without a DockId is not saved.
                                dock.AvailableFWVersion = string.Empty;
                                tvsuLogger.Info("dock device new version = " + dock.FWVersion + "!");
                                repo.Save(dock);
                            }
                            tvsuLogger.Info("UpdateDockInfoWMIInfoByDockId, dockID = " + dockId + ", UpdateDate=" + new DateTime(installDate).ToString()+ "!");
                            CrudWMIRepository<DockInfo> dockInfoRepo = new CrudWMIRepository<DockInfo>();
                            DockInfo dockInfo = dockInfoRepo.FindById(dockId);
                            if (dockInfo != null && !string.IsNullOrEmpty(dockInfo.DockId))
                            {
                                dockInfo.AvailableFWVersion = string.Empty;
                                dockInfo.FWVersion = DockManagerWMIHelper.Instance.GetNewVersion();
                                dockInfo.LastUpdateOn = new DateTime(installDate).ToString();
                                dockInfo.LatestFirmwareFlag = true;
                                dockInfoRepo.Save(dockInfo);
                            }
                        }

                        // Clearing happens only on success, so a failed dock update is not cleared
                        // here.
                        DockManagerWMIHelper.Instance.Clear();
                    }
                }
                catch (System.Exception ex)
                {
                    tvsuLogger.Info("UpdateWMIDockInfo exception!" + ex.Message);
                }
            }
        }


        /// <summary>
        /// Writes results for every finished item: install-date fallback, dock WMI data, a history
        /// record and entry, and install metrics that were not yet sent. Items without a plugin
        /// entry are only logged. It ends by setting HistoryUpdated, which saves the file; an
        /// exception in the loop skips that step, leaving WriteHistoryAfterRestart to run this
        /// again.
        /// </summary>
        private void OnSessionFinished()
        {
            tvsuLogger.Info("session finished, start to write histroy");
            // The session's install time is reset and saved before any history is written.
            SetInstallTime(DateTime.MinValue);
            // Reads the finished items from the singleton, not from this object.
            List<UpdateStatusItem> finishedUpdateList = UpateTaskListDataBase.Instance.GetFinishedUpdateList();           

            Dictionary<string, Beans.Update> xmlKeyToUpdateDict = new Dictionary<string, Beans.Update>();
            Dictionary<Beans.Update, string> UpdateToXmlKeyDict = new Dictionary<Beans.Update, string>();
            PluginDataBase.Instance.GetPluginDataBase(ref xmlKeyToUpdateDict, ref UpdateToXmlKeyDict);

            var UpdateHistoryManager = new UpdateHistory.UpdateHistoryManager();

            try
            {
                foreach (UpdateStatusItem taskItem in finishedUpdateList)
                {
                    if (xmlKeyToUpdateDict.ContainsKey(taskItem.PackageID))
                    {
                        Beans.Update UpdateObj = xmlKeyToUpdateDict[taskItem.PackageID];
                        try
                        {
                            var dbUpdate = DataBase.Instance.GetUpdate(UpdateObj);
                            // Only failed installs with no stored date get the current time. A
                            // success without a date keeps 0 and reaches UpdateWMIDockInfo as
                            // ticks 0.
                            if (dbUpdate.InstallDate <= 0)
                            {
                                if (taskItem.Status == UpdateTaskStatus.installfailed.ToString())
                                {
                                    dbUpdate.InstallDate = DateTime.Now.Ticks;                                    
                                }
                            }
                            // The date is set on the database copy first and then moved onto the
                            // plugin object that the history and metric calls below receive.
                            UpdateObj.InstallDate = dbUpdate.InstallDate;
                        }
                        catch (Exception ex)
                        {
                            tvsuLogger.Info("exception when trying to fetch install date. message=" + ex.Message);
                        }

                        UpdateWMIDockInfo(taskItem.PackageID, taskItem.Status, UpdateObj.InstallDate, taskItem.ReturnCode);

                        // canceled and IgnoredDueToACNotPlugged are both recorded as canceled in
                        // history, and the AC case keeps its own metric result. downloadfailed
                        // never sends install metrics.
                        if (taskItem.Status == UpdateTaskStatus.canceled.ToString())
                        {
                            UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(UpdateObj, UpdateStatus.CANCELED);
                            UpdateHistoryManager.SaveUpdateHistory(UpdateObj, "Canceled");

                            if (taskItem.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(UpdateObj, taskItem.InstallTime, taskItem.Status, taskItem.ReturnCode, taskItem.InstallerExecuted, taskItem.InstallResultDescription);
                            }
                        }
                        else if (taskItem.Status == UpdateTaskStatus.downloadfailed.ToString())
                        {
                            // The history reason is "InstallerFileNotExist" when any installer
                            // file is missing from disk.
                            bool isInstallerFileMissing = false;
                            foreach (FileToDownloadBean installerFile in UpdateObj.GetInstallerFiles())
                            {
                                if (!File.Exists(installerFile.LocalPath))
                                {
                                    isInstallerFileMissing = true;
                                    break;
                                }
                            }

                            UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(UpdateObj, UpdateStatus.DOWNLOAD_FAILED);
                            UpdateHistoryManager.SaveUpdateHistory(UpdateObj, "DownloadFailed", isInstallerFileMissing ? "InstallerFileNotExist" : "");
                        }
                        else if (taskItem.Status == UpdateTaskStatus.installed.ToString())
                        {
                            UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(UpdateObj, UpdateStatus.INSTALL_SUCCESSFUL);                            
                            UpdateHistoryManager.SaveUpdateHistory(UpdateObj, "InstallSuccess");

                            if (taskItem.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(UpdateObj, taskItem.InstallTime, taskItem.Status, taskItem.ReturnCode, taskItem.InstallerExecuted, taskItem.InstallResultDescription);
                            }
                        }
                        else if (taskItem.Status == UpdateTaskStatus.installfailed.ToString())
                        {
                            // The reason marks a CRC problem when an installer file that exists
                            // fails its CRC check or is listed as a CRC-failed file; missing files
                            // are skipped.
                            bool isInstallerCrcMismatch = false;
                            foreach (FileToDownloadBean installerFile in UpdateObj.GetInstallerFiles())
                            {
                                if (File.Exists(installerFile.LocalPath))
                                {
                                    if (!StringUtil.CheckFileCRC(installerFile.LocalPath, installerFile.CRC) || EnvironmentUtilities.IsCrcFailedFile(installerFile.LocalPath))
                                    {
                                        isInstallerCrcMismatch = true;
                                        break;
                                    }
                                }
                            }

                            UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(UpdateObj, UpdateStatus.INSTALL_FAILED);                            
                            UpdateHistoryManager.SaveUpdateHistory(UpdateObj, "InstallFailed", isInstallerCrcMismatch ? "InsatllerFileCrcNotMatch" : "");

                            if (taskItem.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(UpdateObj, taskItem.InstallTime, taskItem.Status, taskItem.ReturnCode, taskItem.InstallerExecuted, taskItem.InstallResultDescription);
                            }
                        }
                        else if (taskItem.Status == UpdateTaskStatus.IgnoredDueToACNotPlugged.ToString())
                        {
                            UpdateHistory.UpdateHistoryRecorder.Instance.RecordUpdateInstallationResult(UpdateObj, UpdateStatus.CANCELED);
                            UpdateHistoryManager.SaveUpdateHistory(UpdateObj, "Canceled");

                            if (taskItem.MetricsRecorded != "true")
                            {
                                SendInstallMetrics(UpdateObj, taskItem.InstallTime, taskItem.Status, taskItem.ReturnCode, taskItem.InstallerExecuted, taskItem.InstallResultDescription);
                            }
                        }
                    }
                    // Logged for every finished item, including those without a plugin entry,
                    // which get no history.
                    tvsuLogger.Info("package " + taskItem.PackageID + " has been writen to histroy, status is " + taskItem.Status);
                }
                if (EnvironmentUtilities.IsVantageLEInstalled())
                {
                    UpdateHistoryManager.ExportUpdateHistoryToWmi();
                }
                // Reached only if the whole loop finished without an exception escaping.
                SetHistoryUpdated(true);

            }
            catch (Exception)
            {
                tvsuLogger.Info("exception when trying to write update result to histroy");
            }
        }

        /// <summary>
        /// Creat UpdateTaskList file before plugin.search
        /// </summary>
        /// <param name="sessionId"></param>
        public void CreatUpateTaskListBeforeManualSearch(uint sessionId)
        {
            try
            {
                // The manual-search list keeps any unfinished session, like the other creators.
                DeleteUpdateTaskListIfIsIdle();

                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();
                    // Unlike the scheduler and command-line creators, CheckNotifyFlag is not set
                    // here, and the session id is stored so that GetUpdateTaskSessionId can return
                    // it.
                    _UpdateTaskListInfo.SessionId = sessionId.ToString();
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.manualchecking.ToString();
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CreatUpateTaskListBeforeManualSearch exception!" + ex.Message);
            }
        }

        public void CreateUpdateTaskListBeforeDockUpdate()
        {
            try
            {
                // Dock sessions use the same checking stage as the scheduler path but set no
                // CheckNotifyFlag or first-time flag, and store false as the launch flag.
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();                    
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.Stage = UpdateTaskStage.checking.ToString();
                    _UpdateTaskListInfo.IsLaunchVantage = false;
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CreateUpdateTaskListBeforeDockUpdate exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Creat UpdateTaskList file before download
        /// </summary>
        /// <param name="updatelist"></param>
        public void CreateUpdateTaskListBeforeDownloadAndInstall(Beans.Update[] updatelist, string appName = null, bool isLaunchVantage = true)
        {
            try
            {
                // If an unfinished list survives, its creation fields are kept, but the stage is
                // still forced to downloading.
                DeleteUpdateTaskListIfIsIdle();
                if (_UpdateTaskListInfo == null)
                {
                    _UpdateTaskListInfo = new UpateTaskListInfo();
                    _UpdateTaskListInfo.CreateTime = DateTime.Now.ToString();                    
                    _UpdateTaskListInfo.CheckNotifyFlag = "false";
                    _UpdateTaskListInfo.LaunchMode = MetricEventFactory.LaunchMode;
                    _UpdateTaskListInfo.AppName = appName;
                    _UpdateTaskListInfo.IsLaunchVantage = isLaunchVantage;
                }

                _UpdateTaskListInfo.Stage = UpdateTaskStage.downloading.ToString();

                // Statuses are built only when the list has none, so a resumed session keeps its
                // existing item statuses and ignores updatelist. Each new item starts as
                // pendingdownload, one per entry in updatelist, with duplicates kept.
                if (updatelist != null && updatelist.Length > 0 && _UpdateTaskListInfo.UpdateStatusList == null)
                {
                    ArrayList arrList = new ArrayList();
                    for (int i = 0; i < updatelist.Length; i++)
                    {
                        UpdateStatusItem item = new UpdateStatusItem();
                        item.PackageID = updatelist[i].Package.Id;
                        if (item.Status != UpdateStatus.CANCELED.ToString())
                        {
                            item.Status = UpdateTaskStatus.pendingdownload.ToString();
                        }
                        arrList.Add(item);
                    }

                    _UpdateTaskListInfo.UpdateStatusList = arrList.ToArray(typeof(UpdateStatusItem)) as UpdateStatusItem[];
                }

                // Saved even when updatelist is null or empty, which leaves a downloading list
                // with no items.
                SaveUpdteTaskListDatabase();
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("CreateUpdateTaskListBeforeDownloadAndInstall exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Drops all items but keeps the stage and other fields; the file is saved only when there
        /// was a list to clear.
        /// </summary>
        public void ClearUpdateStatusList()
        {
            if (_UpdateTaskListInfo?.UpdateStatusList != null)
            {
                _UpdateTaskListInfo.UpdateStatusList = null;
                SaveUpdteTaskListDatabase();
            }
        }

        /// <summary>
        /// Set HistoryUpdated flag
        /// </summary>
        /// <param name="historyUpdated"></param>
        public void SetHistoryUpdated(bool historyUpdated)
        {
            // Expects a loaded task list; with none, the access throws to the caller.
            _UpdateTaskListInfo.HistoryUpdated = historyUpdated;
            SaveUpdteTaskListDatabase();
        }

        /// <summary>
        /// Update History Data Base
        /// Remove some items in UpdateTask list, eg:install failed for seriouse bug
        /// </summary>
        /// <param name="removelist"></param>
        public void UpdateUpdateTaskListByRemovelist(string[] removelist)
        {
            // Removes the named packages and then applies the same finish rule as
            // ChangeUpdateTaskStatus. Removing every item stores a null list, which counts as
            // finished, so the stage becomes idle and OnSessionFinished runs over no items.
            try
            {
                if (_UpdateTaskListInfo?.UpdateStatusList != null)
                {
                    ArrayList list = new ArrayList();

                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        // Matching uses exact string equality on PackageID.
                        if (!removelist.Contains(_UpdateTaskListInfo.UpdateStatusList[i].PackageID))
                        {
                            list.Add(_UpdateTaskListInfo.UpdateStatusList[i]);
                        }
                    }

                    // An empty result is stored as null rather than an empty array.
                    _UpdateTaskListInfo.UpdateStatusList = list.Count == 0 ? null : list.ToArray(typeof(UpdateStatusItem)) as UpdateStatusItem[];

                    bool IsFinishAllTasks = true;
                    if (_UpdateTaskListInfo.UpdateStatusList != null)
                    {
                        for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                        {
                            if (IsPendingStatus(_UpdateTaskListInfo.UpdateStatusList[i].Status))
                            {
                                IsFinishAllTasks = false;
                                break;
                            }
                        }
                    }

                    if (IsFinishAllTasks)
                    {
                        _UpdateTaskListInfo.Stage = UpdateTaskStage.idle.ToString();
                        OnSessionFinished();
                    }

                    SaveUpdteTaskListDatabase();

                    // Removing the dock package also clears the dock helper's data.
                    if (removelist.Contains(DockManagerWMIHelper.Instance.GetDockPackageID()))
                    {
                        DockManagerWMIHelper.Instance.Clear();
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("UpdateUpdateTaskListByRemovelist exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Check whether need to refresh update list
        /// </summary>
        /// <returns></returns>
        public bool NeedToRefreshUpdateList()
        {
            // Returns true once the list is more than three days old and then resets CreateTime to
            // now, so the next call returns false for another three days. A list created four days
            // ago gives 4 > 3 and returns true; exactly three days gives false. A missing list or
            // an unparsable time returns false.
            bool ret = false;
            try
            {
                string createtimeString = GetCreateTimeString();
                if (!string.IsNullOrEmpty(createtimeString))
                {
                    DateTime CurrentDateTime = DateTime.Now;
                    // CreateTime is written and parsed in the current culture's format, so a
                    // culture change between the two can make the parse fail.
                    if ((CurrentDateTime - DateTime.Parse(createtimeString)).TotalDays > 3)
                    {
                        ret = true;
                        _UpdateTaskListInfo.CreateTime = CurrentDateTime.ToString();
                        SaveUpdteTaskListDatabase();
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("NeedToRefreshUpdateList exception!" + ex.Message);
            }

            return ret;
        }

        /// <summary>
        /// get createtime string
        /// </summary>
        /// <returns></returns>
        public string GetCreateTimeString()
        {
            // Empty when no list is loaded; it may be null when the loaded list has no CreateTime.
            string createtimeString = string.Empty;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    createtimeString = _UpdateTaskListInfo.CreateTime;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetCreateTimeString exception!" + ex.Message);
            }

            return createtimeString;
        }

        /// <summary>
        /// SetUpdateTaskStage
        /// </summary>
        /// <param name="stage"></param>
        public void SetUpdateTaskStage(UpdateTaskStage stage)
        {
            // Setting idle runs OnSessionFinished before the stage is saved, even if items are
            // still pending; those items get no history. With no list loaded nothing happens.
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.Stage = stage.ToString();

                    if (_UpdateTaskListInfo.Stage == UpdateTaskStage.idle.ToString())
                    {
                        OnSessionFinished();
                    }

                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SetUpdateTaskStage exception!" + ex.Message);
            }
        }

        public string GetUpdateTaskStage()
        {
            // No loaded list reads as idle.
            string StageString = string.Empty;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    StageString = _UpdateTaskListInfo.Stage;
                }
                else
                {
                    StageString = UpdateTaskStage.idle.ToString();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetUpdateTaskStage exception!" + ex.Message);
            }

            return StageString;
        }

        public string GetUpdateTaskSessionId()
        {
            // Empty when no list is loaded.
            string sessionId = string.Empty;
            if (_UpdateTaskListInfo != null)
            {
                sessionId = _UpdateTaskListInfo.SessionId;
            }

            return sessionId;
        }

        public string GetUpdateTaskAppName()
        {
            // Returns null, not an empty string, without a list; CurrentAppName treats both the
            // same.
            string appName = null;
            if (_UpdateTaskListInfo != null)
            {
                appName = _UpdateTaskListInfo.AppName;
            }

            return appName;
        }

        public void SetUpdateTaskSessionId(uint sessionId)
        {
            try
            {
                // Ignored when no list is loaded; otherwise the file is rewritten with the new id.
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.SessionId = sessionId.ToString();
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SetUpdateTaskSessionId exception!" + ex.Message);
            }
        }

        /// <summary>
        /// Get Pending Update List from UpdateTaskList
        /// </summary>
        /// <returns></returns>        
        public string[] GetTaskPendingUpdateList()
        {
            // Package ids still awaiting download or install work, in list order.
            // pendingdetectinstall items are left out; ChangeStatusByDetectInstall handles those.
            // The result is an empty array when no list is loaded.
            ArrayList pendingUpdateList = new ArrayList();
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        if (IsPendingStatusExcludePendingDetectInstall(_UpdateTaskListInfo.UpdateStatusList[i].Status))
                        {
                            pendingUpdateList.Add(_UpdateTaskListInfo.UpdateStatusList[i].PackageID);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetTaskPendingUpdateList exception!" + ex.Message);
            }

            return pendingUpdateList.ToArray(typeof(string)) as string[];
        }

        /// <summary>
        /// Get Finished Update List from UpdateTaskList
        /// </summary>
        /// <returns></returns>        
        public List<UpdateStatusItem> GetFinishedUpdateList()
        {
            // Items in a finished status, in list order. A loaded list whose UpdateStatusList is
            // null throws inside the try, so the result is an empty list and the exception is
            // logged.
            List<UpdateStatusItem> finishedUpdateList = new List<UpdateStatusItem>();
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    for (int i = 0; i < _UpdateTaskListInfo.UpdateStatusList.Length; i++)
                    {
                        if (!IsPendingStatus(_UpdateTaskListInfo.UpdateStatusList[i].Status))
                        {
                            finishedUpdateList.Add(_UpdateTaskListInfo.UpdateStatusList[i]);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetFinishedUpdateList exception!" + ex.Message);
            }

            return finishedUpdateList;
        }

        public UpdateStatusItem[] GetUpdateStatusList()
        {
            // Returns the live array, not a copy, so callers that change items alter the task list
            // in memory until the next save writes them.
            UpdateStatusItem[] updateStatusList = null;
            try
            {
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.UpdateStatusList != null)
                {
                    updateStatusList = _UpdateTaskListInfo.UpdateStatusList;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetUpdateStatusList exception!" + ex.Message);
            }

            return updateStatusList;
        }

        /// <summary>
        /// Stored with the list and saved; ignored when no list is loaded.
        /// </summary>
        public void SetCheckForUpdatesResult(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult checkForUpdatesResult)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    _UpdateTaskListInfo.checkForUpdatesResult = checkForUpdatesResult;
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SetCheckForUpdatesResult exception!" + ex.Message);
            }
        }

        public Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult GetCheckForUpdatesResult()
        {
            Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.CheckForUpdatesResult checkForUpdatesResult = null;
            try
            {
                // Null when no list is loaded or no result was stored.
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.checkForUpdatesResult != null)
                {
                    checkForUpdatesResult = _UpdateTaskListInfo.checkForUpdatesResult;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetCheckForUpdatesResult exception!" + ex.Message);
            }

            return checkForUpdatesResult;
        }

        /// <summary>
        /// Init Update Task List.
        /// </summary>
        public void InitUpdateTaskList()
        {
            // Resets the object through its Init and then drops the reference; the file on disk is
            // not touched.
            if (_UpdateTaskListInfo != null)
            {
                _UpdateTaskListInfo.Init();

                _UpdateTaskListInfo = null;
            }
        }

        /// <summary>
        /// Delete Update Task List When Complete
        /// </summary>
        public void DeleteUpdateTaskListIfIsIdle()
        {
            // When the file exists, an idle list is dropped and the file deleted, while a non-idle
            // list is left alone. When there is no file, the in-memory list is dropped whatever
            // its stage. If the file exists but no list is loaded, reading Stage throws and the
            // catch leaves both as they are.
            try
            {
                if (File.Exists(UpdateTaskListXmlPath))
                {
                    if (UpdateTaskStage.idle.ToString() == _UpdateTaskListInfo.Stage)
                    {
                        InitUpdateTaskList();

                        File.Delete(UpdateTaskListXmlPath);
                    }
                }
                else
                {
                    InitUpdateTaskList();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("DeleteUpdateTaskListWhenComplete exception!" + ex.Message);
            }
        }

        public bool IsFirstTimeScheduler()
        {
            bool isFirstTime = false;
            try
            {
                // Compared against the lowercase "true" written by the scheduler creator.
                if (_UpdateTaskListInfo != null && _UpdateTaskListInfo.IsFirstTimeScheduler == "true")
                {
                    isFirstTime = true;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("IsFirstTimeScheduler exception!" + ex.Message);
            }

            return isFirstTime;
        }

        public int GetCachedInstallPercent()
        {
            // 0 when no list is loaded.
            int cachePercent = 0;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    cachePercent = _UpdateTaskListInfo.CachedInstallPercent;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetCachedInstallPercent exception!" + ex.Message);
            }

            return cachePercent;
        }

        public void SetCachedInstallPercent(int percent)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    // Each call rewrites the whole file.
                    _UpdateTaskListInfo.CachedInstallPercent = percent;
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SetCachedInstallPercent exception!" + ex.Message);
            }
        }

        public void SetInstallTime(DateTime installTime)
        {
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    // OnSessionFinished resets this to DateTime.MinValue.
                    _UpdateTaskListInfo.InstallTime = installTime;
                    SaveUpdteTaskListDatabase();
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("SetInstallTime exception!" + ex.Message);
            }
        }

        public bool GetRebootNeeded()
        {
            // True when any item waits in pendingdetectinstall, the status that
            // ChangeStatusByDetectInstall settles after a restart. A loaded list with a null item
            // array throws inside the try and yields false.
            bool isRebootNeeded = false;

            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    foreach (var update in _UpdateTaskListInfo.UpdateStatusList)
                    {
                        if (update.Status == UpdateTaskStatus.pendingdetectinstall.ToString())
                        {
                            isRebootNeeded = true;
                            break;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetRebootNeeded exception!" + ex.Message);
            }

            return isRebootNeeded;
        }

        public DateTime GetInstallTime()
        {
            // DateTime.MinValue when no list is loaded, the same value OnSessionFinished stores.
            DateTime installTime = DateTime.MinValue;
            try
            {
                if (_UpdateTaskListInfo != null)
                {
                    installTime = _UpdateTaskListInfo.InstallTime;
                }
            }
            catch (System.Exception ex)
            {
                tvsuLogger.Info("GetInstallTime exception!" + ex.Message);
            }

            return installTime;
        }

        public bool GetIsLaunchVantage()
        {
            // Defaults to true without a list; the command-line and dock creators store false.
            bool isLaunchVantage = true;

            if (_UpdateTaskListInfo != null)
            {
                isLaunchVantage = _UpdateTaskListInfo.IsLaunchVantage;
            }

            return isLaunchVantage;
        }
    }
}
