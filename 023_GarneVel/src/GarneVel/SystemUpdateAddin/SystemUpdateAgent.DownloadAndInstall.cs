/*
 * Runs the download-and-install side of system updates: it searches for available updates, filters
 * them, hands them to the plugin controller, and then reads each package's result to decide
 * whether a reboot is needed. SearchAndDownloadInstallUpdates prepares a task list for the caller
 * type and fetches the updates before passing them to DownloadAndInstallByParam.
 * DownloadAndInstallUpdatesByList turns a list of package ids into a request for
 * DownloadAndInstallUpdatesAndHandleResult. That method sets the shared reboot state, the
 * delayed-restart flag and the instances-running flag. Exceptions are logged and swallowed, so
 * each method returns a default value instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Win32;
using Tvsu.Util;
using Tvsu.Engine;
using Tvsu.Logic;
using Tvt.Util;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities.Addin;
using Tvsu.Beans;
using Microsoft.Win32.TaskScheduler;
using Tvsu.Environment;
using Tvsu.UpdateHistory;
using System.ServiceProcess;
using GarneVel.SystemUpdateAddin.Utilities;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Net.Http;
using Task = System.Threading.Tasks.Task;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;
using ResultStatus = Tvsu.Logic.ProgressThread.ResultStatus;
using RebootType = Tvt.XmlPackageProcessor.RebootType;
using ExecuteType = Tvt.Util.Enum.ExecuteType;
using SchedulePackageType = GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.SchedulePackageType;
using RecommendedSwitch = GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML.RecommendedSwitch;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Returns the tuple from SystemUpdate_DownloadAndInstallUpdates with RebootNeeded
        /// rewritten from the per-package results. It returns null if that call throws. A confirmed
        /// reboot is started on a background task, and the method returns without waiting for it.
        /// </summary>
        private async Task<Tuple<DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdatesAndHandleResult(DownloadAndInstallRequest requestXml, string clientId, Action<Response> intermediateResponseFunction, bool isForContract = false)
        {
            Tuple<DownloadAndInstallResponse, ThreadStatus> resultNow = null;
            bool IsRebootNeeded = false;
            IsCheckingOrInstalling = true;
            try
            {
                resultNow = await SystemUpdate_DownloadAndInstallUpdates(requestXml, clientId, intermediateResponseFunction);

                DownloadAndInstallResponse result = resultNow.Item1;
                if (result.UpdateResultItem != null && result.UpdateResultItem.Length > 0)
                {
                    Dictionary<string, Update> idMapPackage = new Dictionary<string, Update>();
                    Dictionary<Update, string> reverseDataBase = new Dictionary<Update, string>();
                    // Fills the two maps from the plugin database; only the id-to-Update map is
                    // used below.
                    PluginDataBase.Instance.GetPluginDataBase(ref idMapPackage, ref reverseDataBase);

                    bool isNeedConfiremReboot = false;
                    bool isAlreadyReboot = false;
                    bool isNeedReboot = false;
                    bool isRebootRequired = false;


                    // Package results are matched against this string, so the success text must
                    // match the format the environment reports: the task-status string or the
                    // plain Success name.
                    string successResult = EnvironmentManager.Instance.IsShowRealResultSupported ? UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.installed.ToString()) : DownloadInstallResult.Success.ToString();

                    foreach (ResultItem packageResult in result.UpdateResultItem)
                    {
                        // If an id is missing from the map, the indexer throws. The catch below
                        // then returns the response without the reboot flags applied.
                        Update update = idMapPackage[packageResult.PackageID];

                        // Only successful packages set a flag: delayed reboot sets
                        // isNeedConfiremReboot, immediate or shutdown sets isAlreadyReboot, and
                        // SaveWork sets isNeedReboot. Failed packages and other reboot types set
                        // nothing.
                        if (update.Package.Reboot.Type == RebootType.RebootDelayed && packageResult.actionResult == successResult)
                        {
                            //delay reboot and success
                            isNeedConfiremReboot = true;
                            continue;
                        }
                        else if ((update.Package.Reboot.Type == RebootType.RebootImmediately || update.Package.Reboot.Type == RebootType.Shutdown))
                        {
                            //update type is Immediately or shutdown
                            if (packageResult.actionResult == successResult)
                            {
                                isAlreadyReboot = true;
                                continue;
                            }
                        }
                        else if (update.Package.Reboot.Type == RebootType.SaveWork)
                        {
                            if (packageResult.actionResult == successResult)
                            {
                                //SaveWork
                                isNeedReboot = true;
                                continue;
                            }
                        }
                    }
                    // A delayed restart is scheduled only when a delayed-reboot package succeeded,
                    // and either no immediate or shutdown package succeeded, or the original
                    // response already asked for a reboot. Example: delayed and immediate both
                    // succeed with RebootNeeded false gives false, while delayed alone gives true.
                    // RebootNeeded is read here before the next lines overwrite it.
                    IsRebootNeeded = (isNeedConfiremReboot && (!isAlreadyReboot || (isAlreadyReboot && result.RebootNeeded)));


                    // Any successful package with one of the three reboot types marks the response
                    // as needing a reboot, even when no restart is scheduled.
                    isRebootRequired = isNeedConfiremReboot || isAlreadyReboot || isNeedReboot;

                    resultNow.Item1.RebootNeeded = isRebootRequired;
                    SetRebootNeeded(isRebootRequired);
                }
                if (IsRebootNeeded)
                {
                    // Set before the task starts and cleared inside it, so it stays true for the
                    // whole prompt-and-wait period.
                    _isDelayedRestartRunning = true;
                    Task.Factory.StartNew(() =>
                    {
                        //when user need reboot confired.
                        using (System.Timers.Timer t = new System.Timers.Timer(300000))
                        {
                            t.Enabled = true;
                            t.Elapsed += (o, e) =>
                            {
                                ExitWindows.RestartSystem();

                                _isDelayedRestartRunning = false;
                            };

                            // A true answer restarts at once, without waiting for the timer.
                            bool isNext = IsContinueToRebootSystem(5, UpateTaskListDataBase.Instance.GetUpdateTaskAppName());
                            if (isNext)
                            {
                                Tvsu.Util.ExitWindows.RestartSystem();
                            }
                            else
                            {
                                // Keeps the using block, and so the timer, alive for another five
                                // minutes. The timer was enabled first, so it elapses and restarts
                                // within this wait.
                                Task.Delay(300000).Wait();
                            }

                            _isDelayedRestartRunning = false;
                        }
                    });
                    return resultNow;
                }
                return resultNow;
            }
            catch (Exception ex)
            {
                // resultNow is still null if the awaited call threw, so callers must handle a null
                // tuple.
                logger.Info("DownloadAndInstallUpdatesAndHandleResult exception: " + ex.ToString());
            }
            finally
            {
                // When a restart is pending, the instances-running flag is left set for contract
                // calls.
                if (!IsRebootNeeded && isForContract)
                {
                    Set_IsInstancesRunning(false);
                }
            }
            return resultNow;
        }

        /// <summary>
        /// Returns Running when the list is null or empty, when an exception occurs, or when the
        /// handler returns null. Otherwise it returns the handler's thread status.
        /// </summary>
        private async Task<ThreadStatus> DownloadAndInstallUpdatesByList(string[] updatelist)
        {
            ThreadStatus threadStatusNow = ThreadStatus.Running;
            try
            {
                if (updatelist != null && updatelist.Length > 0)
                {
                    ArrayList DownloadAndInstallList = new ArrayList();
                    foreach (string packageid in updatelist)
                    {
                        // Each id becomes one DownloadAndInstall item. Duplicate ids are kept as
                        // separate items.
                        Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.Item item = new Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.Item();
                        item.PackageID = packageid;
                        item.action = DownloadInstallAciton.DownloadAndInstall.ToString();
                        DownloadAndInstallList.Add(item);
                    }
                    DownloadAndInstallRequest requestXml = new DownloadAndInstallRequest();
                    requestXml.UpdateItem = DownloadAndInstallList.ToArray(typeof(Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.Item)) as Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.Item[];

                    // Passes no client id and discards progress responses.
                    var resultTuple = await DownloadAndInstallUpdatesAndHandleResult(requestXml, null, IgnoreProgressResponse);
                    threadStatusNow = resultTuple == null ? threadStatusNow : resultTuple.Item2;
                }

            }
            catch (Exception ex)
            {
                logger.Info("DownloadAndInstallUpdatesByList exception: " + ex.ToString());
            }

            return threadStatusNow;
        }

        private async Task<Tuple<Update[], ThreadStatus>> StartDownLoadAndInstall(Update[] DownloadAndInstallList, Update[] DownloadOnlyList)
        {
            Update[] currentUpdates = null;
            ThreadStatus threadStatusNow = ThreadStatus.Running;
            try
            {
                // When there is nothing to install or download, the controller is skipped and
                // (null, Running) is returned.
                if ((DownloadAndInstallList == null || DownloadAndInstallList.Length == 0) && (DownloadOnlyList == null || DownloadOnlyList.Length == 0))
                {
                    return Tuple.Create(currentUpdates, threadStatusNow);
                }

                #region filter and store reboot s3 delayed item

                // A download-only run may come without an install list.
                DownloadAndInstallList = DownloadAndInstallList ?? new Update[0];
                var updateIdList = DownloadAndInstallList.Select(u => u.Package.Id).ToArray();
                string[] NormalRebootUptadelist = new string[0];
                bool hasRebootDelayed = false, hasForceReboot = false, hasRestartUpdate = false;

                // Fills NormalRebootUptadelist with the ids from the separation. Every id not in
                // that list is treated as a force-reboot id on the next line.
                var filterAfterSeparate = SeparateListByRebootType(updateIdList, ref NormalRebootUptadelist, ref hasRebootDelayed,
                ref hasForceReboot, ref hasRestartUpdate);
                var forceUpdateList = updateIdList.Where(updateId => !NormalRebootUptadelist.Contains(updateId)).ToArray();

                // Narrows the force-reboot ids further, using the separated result.
                forceUpdateList = FilterRebootDelayedPackageIfNoACadapter(forceUpdateList, filterAfterSeparate);

                // Keeps a package only if its id survived in either list. Example: ids A, B, C
                // with normal {A}, and the filter dropping C from {B, C}, leaves A and B.
                DownloadAndInstallList = DownloadAndInstallList.Where(u => forceUpdateList.Contains(u.Package.Id) || NormalRebootUptadelist.Contains(u.Package.Id)).ToArray();
                #endregion
                // If filtering removed every package and there is nothing to download only, the
                // controller is not called.
                if (DownloadAndInstallList.Count() <= 0 && (DownloadOnlyList == null || DownloadOnlyList.Length == 0))
                {
                    return Tuple.Create(currentUpdates, threadStatusNow);
                }

                // The callback receives progress while the controller works. UpdateDetails is read
                // only after the controller returns.
                threadStatusNow = await PluginController.Instance.DownLoadAndInstallUpdates(DownloadAndInstallList, DownloadOnlyList, SystemUpdate_DownloaderAndInstallCallBack);

                currentUpdates = PluginController.Instance.UpdateDetails();
            }
            catch (Exception ex)
            {
                // Only the message is logged. currentUpdates stays null unless the controller call
                // finished.
                logger.Info("Exception: StartDownLoadAndInstall " + ex.Message);
            }

            return Tuple.Create(currentUpdates, threadStatusNow);
        }

        public async Task SearchAndDownloadInstallUpdates(ExecuteType executeType, string clientId = null, AutoUpdateRequest autoUpdateRequest = null, string DockId = null, bool supportDefer = true, Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            try
            {
                // Every path, including the early scheduler return, reaches the finally block that
                // cancels this keep-alive.
                AddinEnvironment.RequestKeepAlive();
                logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates start!");

                bool isNeedChkUpdateFirst = true;
                if (executeType == ExecuteType.Dock)
                {
                    UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDockUpdate();
                }
                else if (executeType == ExecuteType.Scheduler)
                {
                    // These defaults are passed by ref and may be replaced by the scheduler
                    // settings. This method does not use them afterwards.
                    SchedulePackageType schedulePackageType = SchedulePackageType.Critical;
                    string proritytype = schedulePackageType.ToString();
                    RecommendedSwitch recommendedSwitch = RecommendedSwitch.ON;
                    string recommendedTask = recommendedSwitch.ToString();
                    if (IsNeedSchedulerAndGetSchedulerInfo(ref proritytype, ref recommendedTask))
                    {
                        // Clears the first-time flag right after use, so only the first scheduler
                        // run builds its list with true.
                        UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeSchedulerSearch(EnvironmentManager.IsFirstTimeScheduler);
                        EnvironmentManager.IsFirstTimeScheduler = false;
                    }
                    else
                    {
                        // The scheduler does not need to run, so nothing is searched or installed,
                        // and the end log line is skipped.
                        return;
                    }
                }
                else if (executeType == ExecuteType.CmdAutoUpdate)
                {
                    var updateAppName = GetAppNameFromClientId(clientId);
                    UpateTaskListDataBase.Instance.CreatUpateTaskListBeforeCmdAutoUpdate(updateAppName);
                    // Any non-empty Include, Exclude, RebootType or PackageType filter turns off
                    // the update check that would otherwise run before the search.
                    if (autoUpdateRequest != null && (
                        (autoUpdateRequest.Include != null && autoUpdateRequest.Include.Length > 0) ||
                        (autoUpdateRequest.Exclude != null && autoUpdateRequest.Exclude.Length > 0) ||
                        (autoUpdateRequest.RebootType != null && autoUpdateRequest.RebootType.Length > 0) ||
                        (autoUpdateRequest.PackageType != null && autoUpdateRequest.PackageType.Length > 0)))
                    {
                        isNeedChkUpdateFirst = false;
                    }
                }
                logger.Info("start to get available updates");

                UpdateInformationRequest updateInformationRequestXml = new UpdateInformationRequest();
                updateInformationRequestXml.Language = GetCurrentUserLanguage();

                UpdateInformationResponse updateInformationResult = await SystemUpdate_GetAvailableUpdates(updateInformationRequestXml, IgnoreProgressResponse, executeType, isNeedChkUpdateFirst);

                #region RemoveInstalledLastTimePackage

                // Command-line auto updates keep packages that the history records as installed
                // last time.
                if (executeType != ExecuteType.CmdAutoUpdate)
                {
                    //Remove the Installed packages before other operations in order to show correct result on UI
                    var dic = UpdateHistoryRecorder.Instance.GetUpdateHistoryMap();
                    if (dic != null)
                    {
                        RemoveInstalledLastTimePackage(updateInformationResult, dic);
                    }
                }
                #endregion
                // Status is held as the numeric enum value in string form. An empty success is
                // reported as NoData so callers can tell it apart from a search that found
                // updates.
                if ((updateInformationResult.UpdateInfo == null || updateInformationResult.UpdateInfo.Length == 0) && Convert.ToUInt32(ResultStatus.Success).ToString() == updateInformationResult.Status)
                {
                    updateInformationResult.Status = Convert.ToUInt32(ResultStatus.NoData).ToString();
                }

                if (executeType == ExecuteType.Dock)
                {
                    // Only dock runs use DockId.
                    HandleDockWMI(updateInformationResult, DockId);
                }

                await DownloadAndInstallByParam(executeType, supportDefer, updateInformationResult, systemUpdateOptions, autoUpdateRequest);

            }
            catch (Exception ex)
            {
                // After an exception the end message is still logged, because execution continues
                // past the finally block.
                logger.Info("SearchAndDownloadInstallUpdates exception: " + ex.ToString());
            }
            finally
            {
                CancelKeepAlive();
            }
            logger.Info(executeType.ToString() + " Search and DownloadInstallUpdates end!");
        }
    }
}
