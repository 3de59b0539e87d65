/*
 * Manages the saved update task list for the system update agent. It resumes an interrupted or
 * already-checked task, sorts pending packages by reboot type, builds status responses for clients
 * and sets up scheduled tasks. CheckUpdateTasklist first runs detect-install and then reads the
 * stage stored in UpateTaskListDataBase. Depending on that stage, it refreshes the pending list
 * through GetRefreshedPendingUpdateList and hands it to download and install, starts a new
 * automatic search, or resets the stage. ConstructSystemUpdateStatusResponse reads the same stage
 * and the cached install percentage, and joins stored status items with the plugin database
 * through GetUpdateTaskList. Both databases are singletons shared by every method here, and the
 * scheduling methods use registry markers, folders and the OS build to decide whether a one-time
 * task is created before the regular schedule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using System.Net.NetworkInformation;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using System.Reflection;
using Tvsu.Util.Log;
using System.Threading.Tasks;
using Evritra.Modern.Utilities;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using System.Diagnostics;
using Microsoft.Win32;
using Evritra.VantageService.Utilities.Contract;
using Tvsu.Util;
using System.Linq;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.Config;
using Microsoft.Win32.TaskScheduler;
using ConfigScheduledTask;
using Evritra.VantageService.Utilities.RegistryUtil;
using Tvsu.Engine;
using Tvsu.Environment;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Guards the test-and-set of IsCheckUpdateTaskRunning, so two callers cannot both see the
        /// flag clear and both start the task.
        /// </summary>
        private static readonly object _checkUpdateTasklistSync = new object();
        /// <summary>
        /// Resumes whatever the stored task stage calls for. PENDING or INSTALL_INPROGRESS installs
        /// the refreshed pending list, CHECKED reruns an automatic search, download and install,
        /// and either finished stage goes back to INITIAL. The flag stays set across every await,
        /// so overlapping calls are turned away until the whole pass ends. Exceptions are logged
        /// and swallowed, and the flag is still cleared afterwards.
        /// </summary>
        public async System.Threading.Tasks.Task CheckUpdateTasklist(Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            lock (_checkUpdateTasklistSync)
            {
                // A second caller returns at once; its task completes without waiting for the pass
                // already running.
                if (IsCheckUpdateTaskRunning)
                {
                    //avoid repeat, avoid interface call repeat
                    return;
                }

                // Set inside the lock so the check and the set are one atomic step. It is cleared
                // outside the lock, both at the end and on the empty-pending early return.
                IsCheckUpdateTaskRunning = true;
            }

            try
            {
                bool isVantageLE = false;
                EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isVantageLE);

                // Saved history is written here only when the environment does not support showing
                // real results.
                if (!EnvironmentManager.Instance.IsShowRealResultSupported)
                {
                    UpateTaskListDataBase.Instance.WriteHistoryAfterRestart();
                }

                // Starts each pass with a cached install percentage of zero;
                // ConstructSystemUpdateStatusResponse reports this cache for detect-install
                // progress.
                UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);

                bool isReportProgressByStage = false;
                // Stage reporting is skipped only when the only pending items are those awaiting
                // detect-install and IsDetectInstallFlag is false. In every other case progress is
                // reported both before and after detect-install.
                if (UpateTaskListDataBase.Instance.IsOnlyExistPendingDetectInstallPendingStatus() && !UpateTaskListDataBase.IsDetectInstallFlag)
                {
                    isReportProgressByStage = false;
                }
                else
                {
                    isReportProgressByStage = true;
                    logger.Info("CheckUpdateTasklist report progress by stage before detect install.");
                    ReportProgressByStage();
                }

                // The stage is read only after detect-install has run with the agent's callback,
                // so the branches below act on the stage left by detection.
                UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack);
                string stage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                logger.Info("CheckUpdateTasklist after detect install get stage is " + stage);
                if (isReportProgressByStage)
                {
                    logger.Info("CheckUpdateTasklist report progress by stage after detect install.");
                    ReportProgressByStage();
                }

                if (UpdateTaskStage.PENDING.ToString() == stage ||
                          UpdateTaskStage.INSTALL_INPROGRESS.ToString() == stage)
                {
                    string[] pendinglist = UpateTaskListDataBase.Instance.GetTaskPendingUpdateList();
                    // Nothing pending means nothing to install; the flag is cleared here because
                    // this return skips the reset at the end of the method.
                    if (pendinglist == null || pendinglist.Length == 0)
                    {
                        IsCheckUpdateTaskRunning = false;
                        return;
                    }

                    // The refresh can cancel packages that are no longer offered, so only the
                    // surviving ids are downloaded and installed, and an empty result skips
                    // installing entirely.
                    string[] refreshedPendingList = await GetRefreshedPendingUpdateList(pendinglist);
                    if (refreshedPendingList != null && refreshedPendingList.Length > 0)
                    {
                        await DownloadAndInstallAction(refreshedPendingList, false, false, systemUpdateOptions);
                    }
                }
                else if (UpdateTaskStage.CHECKED.ToString() == stage)
                {
                    // In CHECKED stage no stored list is used; the full automatic search, download
                    // and install flow runs again with the caller's options passed through.
                    await SearchAndDownloadInstallUpdates(Tvt.Util.Enum.ExecuteType.AUTOMATIC, null, null, null, false, systemUpdateOptions);
                }
                else if (UpdateTaskStage.INSTALL_FINISHED.ToString() == stage ||
                         UpdateTaskStage.INSTALL_PARTIAL_FINISHED.ToString() == stage)
                {
                    // Resetting to INITIAL lets later status responses clear
                    // IsCancelingWhenChecking and report a fresh task.
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.INITIAL);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, and execution falls through so the running flag is
                // still reset.
                logger.Info("Exception: CheckUpdateTasklist " + ex.Message);
            }

            IsCheckUpdateTaskRunning = false;
        }

        /// <summary>
        /// Looks up each pending id in the plugin database and sorts it by its package reboot type.
        /// REBOOT or RestartUpdate sets hasForceReboot, REBOOT_DELAYED sets hasRebootDelayed, and
        /// any other package goes into normalupdatelist unless one of its co-requisites needs a
        /// reboot. Ids missing from the database land in no list. The flags are only ever set to
        /// true, so the caller must initialise them. Example: [B(REBOOT), A(RestartUpdate), C(no
        /// reboot)] gives hasForceReboot and hasRestartUpdate true and normal [C]. With A before B,
        /// hasRestartUpdate stays false.
        /// </summary>
        public Dictionary<String, Tvsu.Beans.Update> SeparateListByRebootType(string[] pendinglist,
                                                                              ref string[] normalupdatelist,
                                                                              ref bool hasRebootDelayed,
                                                                              ref bool hasForceReboot,
                                                                              ref bool hasRestartUpdate)
        {
            Dictionary<String, Tvsu.Beans.Update> pluginDataBase = new Dictionary<string, Tvsu.Beans.Update>();
            Dictionary<Tvsu.Beans.Update, string> reverseDataBase = new Dictionary<Tvsu.Beans.Update, string>();
            try
            {
                // Records whether a forcing package has already been seen, so hasRestartUpdate
                // depends only on the type of the first one.
                bool isFirstHasForceReboot = false;

                // Fills pluginDataBase keyed by package id; that dictionary is also the return
                // value, so callers can look up the Update beans of the ids.
                Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref pluginDataBase, ref reverseDataBase);
                ArrayList listnormal = new ArrayList();

                foreach (string pendingPackage in pendinglist)
                {
                    if (pluginDataBase.ContainsKey(pendingPackage))
                    {
                        Tvsu.Beans.Update update = pluginDataBase[pendingPackage];
                        if ((null != update.Package.Reboot) && (Tvt.XmlPackageProcessor.RebootType.REBOOT == update.Package.Reboot.Type ||
                                                     Tvt.XmlPackageProcessor.RebootType.RestartUpdate == update.Package.Reboot.Type))
                        {
                            hasForceReboot = true;
                            if ((Tvt.XmlPackageProcessor.RebootType.REBOOT == update.Package.Reboot.Type) && (!isFirstHasForceReboot))
                            {
                                hasRestartUpdate = true;
                            }

                            isFirstHasForceReboot = true;
                        }
                        else if ((null != update.Package.Reboot) && (Tvt.XmlPackageProcessor.RebootType.REBOOT_DELAYED == update.Package.Reboot.Type))
                        {
                            hasRebootDelayed = true;
                        }
                        else if (!(FilterCoreqReboot(update)))
                        {
                            listnormal.Add(pendingPackage);
                        }
                    }
                }

                // If an exception is thrown before this line, normalupdatelist keeps whatever the
                // caller passed in.
                normalupdatelist = listnormal.ToArray(typeof(string)) as string[];
            }
            catch (Exception e)
            {
                logger.Info("SeparateListByRebootType exception: " + e.Message);
            }

            return pluginDataBase;
        }

        /// <summary>
        /// Returns true when any co-requisite, at any depth, has a REBOOT_DELAYED, REBOOT or
        /// RestartUpdate type. The update's own reboot type is not checked. A co-requisite that
        /// reboots is not searched further, while one without a reboot type is searched recursively
        /// for its own co-requisites.
        /// </summary>
        private bool FilterCoreqReboot(Tvsu.Beans.Update upd)
        {
            bool hasCoreqReboot = false;
            if (upd.Detector == null)
            {
                // Loads the detector on demand so CoreqUpdates can be read; if it is still null
                // afterwards, the method returns false.
                upd.LoadUpdateDetector(false);
            }
            if (upd.Detector != null && upd.Detector.CoreqUpdates != null)
            {
                foreach (Tvsu.Beans.Update update in upd.Detector.CoreqUpdates)
                {
                    if (update.Package.Reboot != null)
                    {
                        if (update.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.REBOOT_DELAYED ||
                                       update.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.REBOOT ||
                                       update.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.RestartUpdate)
                        {
                            hasCoreqReboot = true;
                            continue;
                        }
                    }
                    // The OR keeps the result true once any branch finds a reboot; the loop still
                    // visits the remaining co-requisites.
                    hasCoreqReboot |= FilterCoreqReboot(update);
                }
            }
            return hasCoreqReboot;
        }

        #region Construct SystemUpdateStatusResponse Methods

        /// <summary>
        /// Builds the status reply clients poll: status code, stage, plugin version, one progress
        /// block chosen by progresstype, and the item list when a task is active. The code starts
        /// as SUCCESS, a cancelled scheduled install can replace it and CheckCanceling can replace
        /// that. Any exception sets UNKNOWN_ERROR, and the partly filled response is still
        /// returned.
        /// </summary>
        public Modern.Contracts.SystemOptimization.SystemUpdate.SystemUpdateStatusResponse ConstructSystemUpdateStatusResponse(
                     PROGRESS_TYPE progresstype,
                     string Percentage,
                     Modern.Contracts.SystemOptimization.SystemUpdate.SearchProgressResponse searchprogress,
                     Modern.Contracts.SystemOptimization.SystemUpdate.DownloadProgressResponse downloadprogress,
                     Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgressResponse installprogress,
                     Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            Modern.Contracts.SystemOptimization.SystemUpdate.SystemUpdateStatusResponse statresponse = new Modern.Contracts.SystemOptimization.SystemUpdate.SystemUpdateStatusResponse();
            // Status codes travel as the numeric value of the enum, written as a decimal string.
            statresponse.StatusCode = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.SUCCESS).ToString();

            #region Report a cancelled scheduled download and install
            // Reported only when options were passed, they ask for the schedule status to be
            // checked, and the schedule manager records a cancelled download and install.
            if (systemUpdateOptions != null &&
                SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions).CheckScheduleUpdateStatus &&
                ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled)
            {
                statresponse.StatusCode = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.InstallCanceled).ToString();
            }
            #endregion

            try
            {
                #region statuscode

                String strStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();

                // Once the task is back at INITIAL, a cancel made during checking no longer
                // applies, so the flag is cleared before it is tested below.
                if (UpdateTaskStage.INITIAL.ToString() == strStage)
                {
                    IsCancelingWhenChecking = false;
                    logger.Info("IsCancelingWhenChecking set false!");
                }

                // This overrides both SUCCESS and the scheduled-cancel code set above.
                if (IsCancelingWhenChecking)
                {
                    statresponse.StatusCode = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.CheckCanceling).ToString();
                }

                #endregion statuscode

                // Both finished stages are shown to clients as CHECKED with a run-once trigger;
                // the stored stage itself is not changed here.
                if ((UpdateTaskStage.INSTALL_FINISHED.ToString() == strStage ||
                     UpdateTaskStage.INSTALL_PARTIAL_FINISHED.ToString() == strStage))
                {
                    //report task finished
                    statresponse.status = UpdateTaskStage.CHECKED.ToString();
                    statresponse.trigger = Tvsu.Util.MetricEventFactory.Constants.Trigger.Runonce;
                }
                else
                {
                    statresponse.status = strStage;
                }

                // The plugin version comes from the DLL next to this assembly, as its four product
                // parts joined with dots, for example 1.2.3.4. If the file is missing,
                // pluginVersion is left unset.
                String currentDir = System.IO.Path.GetDirectoryName(
                                          System.Reflection.Assembly.GetAssembly(this.GetType()).Location);
                String newestPlugin = currentDir + "\\ZenviDex.dll";

                if (File.Exists(newestPlugin))
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(newestPlugin);
                    statresponse.pluginVersion = fileVersionInfo.ProductMajorPart.ToString()
                                         + "." + fileVersionInfo.ProductMinorPart.ToString()
                                         + "." + fileVersionInfo.ProductBuildPart.ToString()
                                         + "." + fileVersionInfo.ProductPrivatePart.ToString();
                }

                #region progress

                switch (progresstype)
                {
                    // Detect-install replies carry the caller's percentage plus the cached install
                    // percentage, so clients see both values together.
                    case PROGRESS_TYPE.DetectInstallProgress:
                        {
                            Modern.Contracts.SystemOptimization.SystemUpdate.DetectInstallProgress detectInstallProgress = new Modern.Contracts.SystemOptimization.SystemUpdate.DetectInstallProgress();

                            detectInstallProgress.ProgressinPercentage = Percentage;
                            statresponse.detectInstallProgress = detectInstallProgress;

                            int percentcache = UpateTaskListDataBase.Instance.GetCachedInstallPercent();
                            Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress installProgress = new Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress();
                            installProgress.ProgressinPercentage = percentcache.ToString();
                            statresponse.installprogress = installProgress;
                            break;
                        }

                    case PROGRESS_TYPE.SearchProgress:
                        // A null progress object leaves the matching block unset while the status
                        // and item list are still filled.
                        if (searchprogress != null)
                        {
                            Modern.Contracts.SystemOptimization.SystemUpdate.SearchProgress tmpprog = new Modern.Contracts.SystemOptimization.SystemUpdate.SearchProgress();
                            tmpprog.CurrentStep = searchprogress.CurrentStep.ToString();
                            tmpprog.ProgressinPercentage = Percentage;
                            statresponse.searchprogress = tmpprog;
                        }
                        break;

                    case PROGRESS_TYPE.DownloadProgress:
                        if (downloadprogress != null)
                        {
                            Modern.Contracts.SystemOptimization.SystemUpdate.DownloadProgress tmpprog = new Modern.Contracts.SystemOptimization.SystemUpdate.DownloadProgress();
                            // DownloadSize becomes DownloadedSize and TotalNumber becomes the
                            // pending package count in the reply.
                            tmpprog.DownloadedSize = downloadprogress.DownloadSize;
                            tmpprog.TotalSize = downloadprogress.TotalSize;
                            tmpprog.ProgressinPercentage = Percentage;
                            tmpprog.PendingDownloadPackagesNumber = downloadprogress.TotalNumber;
                            statresponse.downloadprogress = tmpprog;
                        }
                        break;

                    case PROGRESS_TYPE.InstallProgress:
                        if (installprogress != null)
                        {
                            Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress tmpprog = new Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress();
                            // The package id and counts are copied as given, with DownloadNumber
                            // mapped to InstalledpackagesNumber.
                            tmpprog.CurrentlyInstallPackageID = installprogress.PackageID;
                            tmpprog.InstalledpackagesNumber = installprogress.DownloadNumber;
                            tmpprog.PendingInstallPackagesNumber = installprogress.TotalNumber;
                            tmpprog.ProgressinPercentage = Percentage;
                            statresponse.installprogress = tmpprog;
                        }
                        break;

                    default:
                        //when do not check progress value, set percent cache be 0.
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                        break;
                }

                #endregion progress

                #region items
                //isNeedRefreshAgent
                if (_IsReportProgress ||
                     (UpdateTaskStage.INSTALL_INPROGRESS.ToString() == strStage ||
                      UpdateTaskStage.PENDING.ToString() == strStage))
                {
                    // The item list is attached only while reporting is on or the stage is
                    // INSTALL_INPROGRESS or PENDING, and only for progress types other than Search
                    // and None.
                    if (SystemUpdateAgent.PROGRESS_TYPE.SearchProgress != progresstype && PROGRESS_TYPE.None != progresstype)
                    {
                        //Fixes a frozen check for updates button.
                        Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem[] itemlist = GetUpdateTaskList();
                        if (itemlist != null)
                        {
                            statresponse.itemlist = itemlist;

                            //add for get reboot flag for Task Scheduler
                            if (UpateTaskListDataBase.Instance.GetRebootNeeded() && !SystemStateManager.IsSystemRestarted() && !IsCheckingOrInstalling)
                            {
                                // A reboot is requested only when the task database says one is
                                // needed, the system has not restarted since, and no check or
                                // install is running.
                                statresponse.RebootNeeded = true;
                            }
                        }
                    }

                    // The check-for-updates result is attached whenever this branch runs, whatever
                    // the progress type.
                    statresponse.checkforupdatesresult = UpateTaskListDataBase.Instance.GetCheckForUpdatesResult();
                }
                else
                {
                    // Outside an active report, a None request during a running install gets the
                    // cached install percentage as its install progress.
                    if (PROGRESS_TYPE.None == progresstype &&
                        UpdateTaskStage.INSTALL_INPROGRESS.ToString() == strStage &&
                        GetInstanceRunningValue())
                    {
                        int percentcache = UpateTaskListDataBase.Instance.GetCachedInstallPercent();
                        Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress installProgress = new Modern.Contracts.SystemOptimization.SystemUpdate.InstallProgress();
                        installProgress.ProgressinPercentage = percentcache.ToString();
                        statresponse.installprogress = installProgress;
                    }
                    else if (PROGRESS_TYPE.None == progresstype &&
                        (UpdateTaskStage.INSTALL_INPROGRESS.ToString() != strStage ||
                        !GetInstanceRunningValue()))
                    {
                        // Any other None request clears the cached percentage so a stale value is
                        // not reported later.
                        UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
                    }
                }
                #endregion items
            }
            catch (Exception e)
            {
                // This replaces whichever code was set earlier; fields already filled remain in
                // the response.
                statresponse.StatusCode = Convert.ToUInt32(Tvsu.Logic.ProgressThread.ResultStatus.UNKNOWN_ERROR).ToString();
                logger.Info("Exception: ConstructSystemUpdateStatusResponse " + e.Message);
            }

            return statresponse;
        }

        /// <summary>
        /// Joins the stored status items with the plugin database, emitting only items whose id is
        /// known. PackageItemIndex counts emitted items only: with status items [A, B, C] and B
        /// unknown, A gets 0 and C gets 1. The method returns null when there is no status list and
        /// an empty array when nothing matches.
        /// </summary>
        private Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem[] GetUpdateTaskList()
        {
            Tvsu.Engine.UpdateStatusItem[] itemlist = UpateTaskListDataBase.Instance.GetUpdateStatusList();
            if (itemlist != null)
            {
                Dictionary<String, Tvsu.Beans.Update> pluginDataBase = new Dictionary<string, Tvsu.Beans.Update>();
                Dictionary<Tvsu.Beans.Update, string> reverseDataBase = new Dictionary<Tvsu.Beans.Update, string>();
                Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref pluginDataBase, ref reverseDataBase);

                int i = 0;
                ArrayList list = new ArrayList();

                foreach (Tvsu.Engine.UpdateStatusItem item in itemlist)
                {
                    if (pluginDataBase.ContainsKey(item.PackageID))
                    {
                        Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem packitem = new Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem();
                        packitem.PackageItemIndex = i.ToString();
                        packitem.PackageID = item.PackageID;
                        packitem.PackageState = Tvsu.Engine.UpateTaskListDataBase.GetStatusStringForResponse(item.Status);

                        // After a system restart, an item whose raw status is installing is
                        // reported with the literal string "installing" instead of the mapped
                        // response string.
                        if (item.Status == Tvsu.Engine.UpdateTaskStatus.installing.ToString() && SystemStateManager.IsSystemRestarted())
                        {
                            packitem.PackageState = "installing";
                        }

                        Tvsu.Beans.Update tmpupdate = pluginDataBase[item.PackageID];
                        packitem.PackageName = tmpupdate.Package.Name;
                        packitem.PackageDisplayName = tmpupdate.Title;
                        packitem.PackageVersion = tmpupdate.Package.Version;
                        packitem.DiskSpaceRequired = tmpupdate.DiskSpaceNeeded.ToString();
                        packitem.PackageVendor = tmpupdate.Package.Vendor.VendorValue;
                        // Only the first readme is used. Non-html links are always passed on, and
                        // html links only when the environment supports html readmes.
                        IList readmelist = tmpupdate.GetReadmeFiles();
                        if (readmelist.Count > 0)
                        {
                            Tvt.FileDownloader.FileToDownloadBean fileBean = (Tvt.FileDownloader.FileToDownloadBean)readmelist[0];
                            if (fileBean != null)
                            {
                                if (!fileBean.ServerPath.EndsWith(".html") || EnvironmentManager.Instance.IsReadmeHtmlSupported)
                                {
                                    packitem.ReadmeUrl = fileBean.ServerPath;
                                }
                            }
                        }

                        // Severity and reboot type stay unset when the package does not define
                        // them.
                        if (tmpupdate.Package.Severity != null)
                        {
                            packitem.PackageType = tmpupdate.Package.Severity.Type.ToString();
                        }

                        if (tmpupdate.Package.Reboot != null)
                        {
                            packitem.PackageRebootType = tmpupdate.Package.Reboot.Type.ToString();
                        }

                        list.Add(packitem);
                        i++;
                    }
                }

                return list.ToArray(typeof(Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem)) as Modern.Contracts.SystemOptimization.SystemUpdate.PackageItem[];
            }

            return null;
        }

        /// <summary>
        /// Refreshes the pending ids only when the task database asks for it. It fetches the
        /// available updates with language en, the CheckUpdateVerReset type and progress ignored,
        /// then marks every pending id that is no longer offered as canceled and keeps the rest in
        /// order without duplicates. Example: pending [A, B, A] with only A offered cancels B and
        /// returns [A]. An exception returns the original list.
        /// </summary>
        private async Task<string[]> GetRefreshedPendingUpdateList(string[] tempPendingList)
        {
            var pendingList = tempPendingList;
            try
            {
                if (UpateTaskListDataBase.Instance.NeedToRefreshUpdateList())
                {
                    logger.Info("Refresh pending update list begin!");

                    ArrayList arrayPendingList = new ArrayList(tempPendingList);
                    ArrayList newPendingList = new ArrayList();

                    var updateInfoRequest = new Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformationRequest {Language = "en"};

                    var response = await SystemUpdate_GetAvailableUpdates(updateInfoRequest, IgnoreProgressResponse, Tvt.Util.Enum.ExecuteType.CheckUpdateVerReset, false);
                    // When no updates come back, no id is cancelled, but the result still becomes
                    // an empty array, so the caller installs nothing.
                    if (response.UpdateInfo != null && response.UpdateInfo.Length != 0)
                    {
                        foreach (string pendingItem in arrayPendingList)
                        {
                            bool isUpdate = false;
                            foreach (Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation updateInfo in response.UpdateInfo)
                            {
                                if (pendingItem == updateInfo.PackageID)
                                {
                                    isUpdate = true;
                                    break;
                                }
                            }

                            if (!isUpdate)
                            {
                                //pending remove one item
                                UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(pendingItem, Tvsu.Engine.UpdateTaskStatus.canceled, false);
                            }
                            else
                            {
                                // Duplicate pending ids are kept once, at the position of their
                                // first occurrence.
                                if (!newPendingList.Contains(pendingItem))
                                {
                                    newPendingList.Add(pendingItem);
                                }
                            }
                        }
                    }

                    pendingList = newPendingList.ToArray(typeof(string)) as string[];
                    logger.Info("Refresh pending update list end!");
                }
            }
            catch (Exception e)
            {
                logger.Severe("Exception: GetRefreshedPendingUpdateList " + e.Message);
            }

            return pendingList;
        }

        #endregion Construct SystemUpdateStatusResponse Methods

        /// <summary>
        /// Applies the general directory permissions first, then checks the GeneralDownload folder
        /// under the common application data folder.
        /// </summary>
        public void CheckDirectoryPermission()
        {
            Tvt.Util.Utilities.SetDirectoryPermission();
            String dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"Evritra\Vantage\AddinData" + @"\ZenviDex\GeneralDownload");
            Tvt.Util.Utilities.CheckDirectoryPermission(dir);
        }

        /// <summary>
        /// Makes sure the app data folder has permissions, then creates the one-time task if
        /// NeedCreateOnceTask says so. That task starts 90 minutes from now when the build is at
        /// least 21000 and 5 minutes from now otherwise. Under LDM control, the regular schedule is
        /// deleted and defer settings are cleared instead of creating the schedule. A null agent
        /// skips its step. Errors are logged and sent as a metric, never rethrown.
        /// </summary>
        public void CreateScheduleSubscription()
        {
            try
            {
                if (!Directory.Exists(ConfigScheduleTaskSubscription.GetAppDataFolder()))
                {
                    Tvt.Util.Utilities.SetDirectoryPermission();
                }

                if (NeedCreateOnceTask())
                {
                    if (IsWin11())
                    {
                        //Win11 need sleep 90 minute
                        CreateOnceTask(DateTime.Now.AddMinutes(90));
                    }
                    else
                    {
                        CreateOnceTask(DateTime.Now.AddMinutes(5));
                    }
                }

                if (!EnvironmentManager.Instance.IsControlledByLDM())
                {
                    _ScheduleUpdateAgent?.CreateTaskSchedule();
                }
                else
                {
                    _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();
                    _DeferUpdatesAgent?.ClearDeferSettings();
                }
            }
            catch (Exception e)
            {
                logger.Info(string.Format("Exception while handling CreateSchedule exception info:{0}", e.ToString()));
                SendScheduleSubscriptionMetric(string.Format("Exception while handling CreateSchedule exception info:{0}", e.ToString()));
            }
        }

        /// <summary>
        /// The "s" format writes the local start time in the sortable pattern yyyy-MM-ddTHH:mm:ss
        /// with no time zone, as the argument after the CREATEONCE command.
        /// </summary>
        private static void CreateOnceTask(DateTime startTime)
        {
            ConfigScheduleTaskSubscription.Execute(new string[] { "CREATEONCE", startTime.ToString("s") });
        }

        /// <summary>
        /// Creates the pending-update one-time task, starting one minute from now, only when no
        /// task exists at its path; an existing task is left unchanged. Both the service and the
        /// task handle are disposed by the using blocks.
        /// </summary>
        private static void CreatePendingUpdateOnceScheduleTask()
        {
            using (TaskService ts = new TaskService())
            {
                using (Microsoft.Win32.TaskScheduler.Task task = ts.GetTask(ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath))
                {
                    if (null == task)
                    {
                        logger.Info(string.Format("CreatePendingUpdateOnceScheduleTask - Create " + ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath + " task!"));
                        ConfigScheduleTaskSubscription.Execute(new string[] { "CREATE_PENDING_ONCE", DateTime.Now.AddMinutes(1).ToString("s") });
                    }
                    else
                    {
                        logger.Info(string.Format("CreatePendingUpdateOnceScheduleTask - " + ConfigScheduleTaskSubscription.PendingUpdateOnceTaskPath + " is exist!"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns false under LDM control or when the preload-only folder exists. Otherwise the
        /// answer depends on the OnceTaskCreated registry marker. If the plugin schedule XML
        /// exists, the result is true only when the plugin's one-time task exists, has never run
        /// and the marker is empty. If the XML is missing, the result is true whenever the marker
        /// is empty. Any exception returns false.
        /// </summary>
        private bool NeedCreateOnceTask()
        {
            if (EnvironmentManager.Instance.IsControlledByLDM())
            {
                return false;
            }

            if (!Directory.Exists(_FolderOnlyHaveInPreloadOS))
            {
                bool bretult = false;
                string pluginPath = _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();

                try
                {
                    RegistryHelper helper = new RegistryHelper();
                    // A null or empty value means the marker has not been written yet.
                    string pluginDependOnImcRegString = helper.QueryValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", false);
                    if (File.Exists(pluginPath))
                    {
                        if (PluginRunOnceTaskExistsAndNeverRan() && string.IsNullOrEmpty(pluginDependOnImcRegString))
                        {
                            return true;
                        }

                        // Here the plugin's task has already run or does not exist, so the marker
                        // is written and false is returned, which stops later calls from creating
                        // a task on this path.
                        if (string.IsNullOrEmpty(pluginDependOnImcRegString))
                        {
                            helper.WriteValue("HKLM\\SOFTWARE\\Evritra\\SystemUpdateAddin\\scheduler", "OnceTaskCreated", "True", false, RegistryValueType.REG_SZ);
                        }
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(pluginDependOnImcRegString))
                        {
                            bretult = true;
                        }
                    }
                }
                catch { }

                return bretult;
            }

            return false;
        }

        /// <summary>
        /// Checks the plugin's own one-time task at its fixed scheduler path and returns that
        /// result unchanged.
        /// </summary>
        private static bool PluginRunOnceTaskExistsAndNeverRan()
        {
            if (ConfigScheduledTask.ConfigScheduledTask.PluginRunOnceTaskExistsAndNeverRan("Evritra\\ImController\\Plugins\\EvritraSystemUpdatePlugin_TVSUUpdateTask_Once"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the CurrentBuildNumber registry value with 21000. For example, "22621" gives
        /// true and "19045" gives false. A failed TryParse sets the number to 0, which overwrites
        /// the initial int.MaxValue, so an unreadable value gives false, and so does an exception
        /// while reading the registry.
        /// </summary>
        private static bool IsWin11()
        {
            bool bresult = false;

            try
            {
                string CurrentBuildNumber = Tvt.Util.RegistryUtilities.ReadSZ(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentBuildNumber");
                int BuildrNumber = int.MaxValue;
                Int32.TryParse(CurrentBuildNumber, out BuildrNumber);
                if (BuildrNumber >= 21000)
                {
                    bresult = true;
                }
            }
            catch
            { }

            return bresult;
        }

        /// <summary>
        /// Maps the three known client ids, matched case-sensitively, to their app name constants.
        /// Any other non-empty id is returned unchanged, and a null or empty id gives null.
        /// </summary>
        public string GetAppNameFromClientId(string clientId)
        {
            string appName = null;
            if (!string.IsNullOrEmpty(clientId))
            {
                appName = clientId;
                switch (clientId)
                {
                    case "Commercial":
                        appName = CURRENT_LE_UAP_NAME;
                        break;

                    case "Consumer":
                        appName = CURRENT_UAP_NAME;
                        break;

                    case "Baiying":
                        appName = CURRENT_BAIYING_APP_NAME;
                        break;
                }
            }

            return appName;
        }

        /// <summary>
        /// Marks as canceled, in the task database, every update in DownloadAndInstallList whose
        /// package id is missing from OrderList. The comparison runs only when
        /// DownloadAndInstallList is longer than OrderList. Example: [A, B, C] against [C, A]
        /// cancels B, but [A, B] against [A, D] cancels nothing because the lengths are equal. A
        /// null OrderList cancels all, and a null DownloadAndInstallList cancels none.
        /// </summary>
        private void RefreshUpdateTaskListAfterOrder(Tvsu.Beans.Update[] DownloadAndInstallList, Tvsu.Beans.Update[] OrderList)
        {
            try
            {
                ArrayList notOrderedList = new ArrayList();
                if (DownloadAndInstallList != null)
                {
                    if (OrderList != null)
                    {
                        if (DownloadAndInstallList.Length > OrderList.Length)
                        {
                            foreach (Tvsu.Beans.Update update in DownloadAndInstallList)
                            {
                                bool isOrdered = false;
                                foreach (Tvsu.Beans.Update orderedUpdate in OrderList)
                                {
                                    if (update.Package.Id == orderedUpdate.Package.Id)
                                    {
                                        isOrdered = true;
                                        break;
                                    }
                                }

                                if (!isOrdered)
                                {
                                    notOrderedList.Add(update);
                                }
                            }
                        }
                    }
                    else
                    {
                        notOrderedList.AddRange(DownloadAndInstallList);
                    }
                }

                if (notOrderedList.Count > 0)
                {
                    foreach (Tvsu.Beans.Update update in notOrderedList.ToArray(typeof(Tvsu.Beans.Update)) as Tvsu.Beans.Update[])
                    {
                        UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(update.Package.Id, Tvsu.Engine.UpdateTaskStatus.canceled, false);
                    }
                }
            }
            catch (Exception e)
            {
                // Statuses already changed before a failure stay changed; the error is only
                // logged.
                logger.Info("Exception RefreshUpdateTaskListAfterOrder :" + e.Message);
            }
        }
    }
}
