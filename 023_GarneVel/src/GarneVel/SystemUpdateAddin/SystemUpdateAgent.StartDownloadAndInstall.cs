/*
 * Serves a download-and-install request for system updates. It resolves each requested package ID
 * against the plugin database and sorts the matches by requested action. For one client it first
 * asks the user about reboots. It then builds the shared update task list, runs the download and
 * install, and converts the task list's final per-package statuses into the response. It returns a
 * status code, per-package results and a reboot flag, paired with the thread status of the run.
 * The task-list singleton has to be prepared before StartDownLoadAndInstall runs and is read back
 * once it finishes.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.XPath;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using static Tvsu.Logic.ProgressThread;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        #region Asynchronos function interface related
        /// <summary>
        /// Request items are matched to these members by comparing the item's trimmed action text
        /// with each member's ToString, so the text must equal a member name exactly, case
        /// included.
        /// </summary>
        public enum DownloadInstallAciton
        {
            DownloadOnly,
            InstallOnly,
            DownloadAndInstall,
            Canceled
        }
        /// <summary>
        /// The first four member names are written as text into each result item's actionResult, so
        /// clients see these exact spellings.
        /// </summary>
        public enum DownloadInstallResult
        {
            Success, DownloadFailed, InstallFailed, Queued, Canceled
        }

        public enum MetricsSwitch
        {
            YES,
            NO
        }

        public enum Result
        {
            Success,
            Failure
        }

        /// <summary>
        /// Plain sequential values 0 to 3, not bit flags, even though they are written in hex.
        /// </summary>
        public enum ScheduleType
        {
            None = 0x0,
            Weekly = 0x1,
            Once = 0x2,
            Defer = 0x3
        }

        /// <summary>
        /// The StdCall marshalling attribute lets instances of these callback delegates be passed
        /// to native code as function pointers.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void downloadAndinstallDelegate(Evritra.VantageService.Utilities.Contract.Response response);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void getAvailableUpdatesDelegate(Evritra.VantageService.Utilities.Contract.Response response);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void systemUpdateStatusDelegate(Evritra.VantageService.Utilities.Contract.Response response);
        #endregion

        #region R0 and R1+ interface releated implementation
        /// <summary>
        /// StartDownloadAndInstallUpdatesAsync
        /// </summary>
        /// <param name="requestXml"></param>
        /// <param name="intermediateResponseFunction"></param>
        /// <returns></returns>
        public async Task<Tuple<Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, ThreadStatus>>
            StartDownloadAndInstallUpdatesAsync(
            Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallRequest requestXml,
            string clientId,
            Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction)
        {
            // The response starts empty and the thread status starts as OK; both are returned as
            // they stand if an exception cuts the method short.
            Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse responseXml = new Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse();
            ThreadStatus retStatus = ThreadStatus.OK;

            // Resets the shared install-progress percentage so that progress reported for this run
            // starts from zero rather than from a previous run.
            UpateTaskListDataBase.Instance.SetCachedInstallPercent(0);
            bool isVantageLE = false;
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isVantageLE);
            // The preload flag is the text "yes" or "no", depending only on whether that log file
            // exists on the system drive.
            EnvironmentManager.IsPreloadSystem = File.Exists(@"C:\Windows\modules.log") ? "yes" : "no";

            try
            {
                // This shared flag is set to false before any work begins, for every request,
                // including those that later fail or are canceled.
                DataBase.bClear = false;
                if (intermediateResponseFunction != null)
                {
                    // The caller's callback is wrapped in the field-held delegate so that
                    // intermediate progress responses can be pushed back through it during the
                    // run.
                    _downloadandinstalldelegate = new downloadAndinstallDelegate(intermediateResponseFunction.Invoke);
                }
                // A null request does no work and returns an empty response with OK status.
                if (requestXml != null)
                {

                    ArrayList availableDownload = new ArrayList();
                    ArrayList availableInstall = new ArrayList();
                    ArrayList availableBoth = new ArrayList();
                    Update[] availableDownloadArr = null;
                    Update[] availableInstallArr = null;
                    Update[] availableBothArr = null;
                    Dictionary<string, Update> availableUpdateList = new Dictionary<string, Update>();
                    Dictionary<Update, string> reverseDataBase = new Dictionary<Update, string>();
                    // Fills both maps from the plugin database, package ID to Update and Update
                    // back to its ID; only the forward map is used below.
                    PluginDataBase.Instance.GetPluginDataBase(ref availableUpdateList, ref reverseDataBase);
                    int downLoadLstLen = requestXml.UpdateItem.Length;
                    // A null UpdateItem array, or a null PackageID or action on any item, throws
                    // here and ends in the outer catch.
                    for (int j = 0; j < downLoadLstLen; j++)
                    {
                        string packageID = requestXml.UpdateItem[j].PackageID.Trim();
                        string action = requestXml.UpdateItem[j].action.Trim();
                        // Items whose ID or action is empty after trimming are skipped without a
                        // log entry. Unknown IDs and unrecognised actions are logged and skipped,
                        // so they never appear in the response.
                        if (packageID != string.Empty && action != string.Empty)
                        {
                            if (action.Equals(DownloadInstallAciton.DownloadOnly.ToString()))
                            {
                                if (availableUpdateList.ContainsKey(packageID))
                                {
                                    availableDownload.Add(availableUpdateList[packageID]);
                                }
                                else
                                {
                                    logger.Info(String.Format("AvailableupdateList is not containskey DownloadOnlyList PackageID:{0}", packageID));
                                }
                            }
                            else if (action.Equals(DownloadInstallAciton.InstallOnly.ToString()))
                            {
                                if (availableUpdateList.ContainsKey(packageID))
                                {
                                    availableInstall.Add(availableUpdateList[packageID]);
                                }
                                else
                                {
                                    logger.Info(String.Format("AvailableupdateList is not containskey InstallOnlyArray PackageID:{0}", packageID));
                                }

                            }
                            else if (action.Equals(DownloadInstallAciton.DownloadAndInstall.ToString()))
                            {
                                if (availableUpdateList.ContainsKey(packageID))
                                {
                                    availableBoth.Add(availableUpdateList[packageID]);
                                }
                                else
                                {
                                    logger.Info(String.Format("AvailableupdateList is not containskey DownloadAndInstallArray PackageID:{0}", packageID));
                                }
                            }
                            else
                            {
                                logger.Info(String.Format("have not found action:{0}", action));
                            }
                        }
                    }
                    // ArrayList.ToArray with an element type yields a typed array, so each
                    // Update[] is non-null, though it may be empty.
                    availableDownloadArr = availableDownload.ToArray(typeof(Update)) as Update[];
                    availableInstallArr = availableInstall.ToArray(typeof(Update)) as Update[];
                    availableBothArr = availableBoth.ToArray(typeof(Update)) as Update[];

                    LogDownloadAndInstallUpdatesInfo(availableDownloadArr, availableInstallArr, availableBothArr);

                    bool isContinueInstall = true;
                    string appName = null;

                    bool isBackWindowMode = true;
                    // Without a client ID, appName stays null and background-window mode stays on,
                    // and no reboot prompt is shown.
                    if (!string.IsNullOrEmpty(clientId))
                    {
                        appName = GetAppNameFromClientId(clientId);
                        // Only this client name turns off background-window mode and gets the
                        // interactive reboot check. The check covers only DownloadAndInstall
                        // items; download-only items are never prompted.
                        if (appName.Equals("Evritra Device Manager"))//LDM
                        {
                            isBackWindowMode = false;
                            if (null != availableBothArr && availableBothArr.Length > 0)
                            {
                                logger.Info("LDM: start to download and install updates!");
                                var updateIds = availableBothArr.Select(u => u.Package.Id).ToArray();
                                string[] normalupdatelist = new string[0];
                                bool NotifyPopRebootDelayedMessage = false;
                                bool NotifyPopRebootMessage = false;
                                bool NotifyPopCancelMessage = false;

                                // Fills normalupdatelist with the IDs that need no reboot
                                // handling, sets the three flags that choose which message box to
                                // show, and returns a classification that is passed on to the
                                // dialogs.
                                var classifiedResult = SeparateListByRebootType(updateIds, ref normalupdatelist,
                                                                    ref NotifyPopRebootDelayedMessage,
                                                                    ref NotifyPopRebootMessage,
                                                                    ref NotifyPopCancelMessage);

                                // Every requested ID missing from the normal list needs a reboot.
                                // For example, if the IDs are A, B and C and the normal list holds
                                // only A, then B and C are passed to the dialog.
                                var updateForReboot = updateIds.Where(updateId => !normalupdatelist.Contains(updateId)).ToArray();
                                // The delayed-reboot dialog takes precedence. Otherwise the
                                // standard dialog is shown only when at least one update needs a
                                // reboot, and the cancel flag decides how that dialog behaves.
                                if (NotifyPopRebootDelayedMessage)
                                {
                                    if (!IsContinueAfterPopNotifyRebootDelayedMessageBox(updateForReboot, classifiedResult, false, "Evritra Device Manager"))
                                    {
                                        isContinueInstall = false;
                                    }
                                }
                                else
                                {
                                    if (null != updateForReboot && updateForReboot.Length > 0)
                                    {
                                        if (!IsContinueAfterPopNotifyMessageBox(NotifyPopCancelMessage, updateForReboot, classifiedResult, false, "Evritra Device Manager"))
                                        {
                                            isContinueInstall = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // When the user declines, nothing is downloaded or installed. The response
                    // carries only the RebootCancel status code and no result items.
                    if (!isContinueInstall)
                    {
                        logger.Info("LDM: User cancel download and install updates!");
                        retStatus = ThreadStatus.CancelButtonHasBeenPressed;
                        responseXml.Status = Convert.ToUInt32(ResultStatus.RebootCancel).ToString();
                    }
                    else
                    {
                        // The task list is built from the DownloadAndInstall updates only.
                        // StartDownLoadAndInstall and the status list read after it both depend on
                        // this list.
                        UpateTaskListDataBase.Instance.CreateUpdateTaskListBeforeDownloadAndInstall(availableBothArr,
                                                                                                    appName,
                                                                                                    isBackWindowMode);
                        // Item1 holds the Update objects that were processed, and Item2 is the
                        // thread status, which becomes this method's returned status.
                        var result = await StartDownLoadAndInstall(availableBothArr, availableDownloadArr);
                        UpdateStatusItem[] updatestatuslist = UpateTaskListDataBase.Instance.GetUpdateStatusList();
                        retStatus = result.Item2;
                        if (updatestatuslist != null)
                        {
                            // The array is sized to the full status list. An entry whose status
                            // cannot be parsed is skipped without advancing the count, which
                            // leaves a null slot at the end of the array.
                            ResultItem[] resultitemlist = new ResultItem[updatestatuslist.Length];
                            bool bFailed = false;
                            uint resultitemcount = 0;
                            foreach (UpdateStatusItem updt in updatestatuslist)
                            {
                                ResultItem resultitem = new ResultItem();
                                resultitem.PackageID = updt.PackageID;
                                UpdateTaskStatus updateTaskStatus;
                                string exportResult = updt.Status;
                                try
                                {
                                    // Enum.Parse is case-sensitive here, so the stored status text
                                    // must match an UpdateTaskStatus member name exactly, or the
                                    // item is dropped.
                                    updateTaskStatus = (UpdateTaskStatus)Enum.Parse(typeof(UpdateTaskStatus), exportResult);
                                }
                                catch
                                {
                                    logger.Info(string.Format("haven't found status:{0}", updt.Status));
                                    continue;
                                }

                                // bFailed is reset for each item so that the cancel step below
                                // runs only for this item's own failure; the saved value is OR-ed
                                // back afterwards so that the flag accumulates.
                                bool bPrevFailed = bFailed;
                                bFailed = false;
                                switch (updateTaskStatus)
                                {
                                    case UpdateTaskStatus.installed:
                                        resultitem.actionResult = DownloadInstallResult.Success.ToString();
                                        break;
                                    case UpdateTaskStatus.downloadfailed:
                                        resultitem.actionResult = DownloadInstallResult.DownloadFailed.ToString();
                                        bFailed = true;
                                        break;
                                    case UpdateTaskStatus.installfailed:
                                        resultitem.actionResult = DownloadInstallResult.InstallFailed.ToString();
                                        bFailed = true;
                                        break;
                                    case UpdateTaskStatus.canceled:
                                        resultitem.actionResult = DownloadInstallResult.Canceled.ToString();
                                        bFailed = true;
                                        break;
                                    // In-progress states are not final results; their response
                                    // text comes from the task-list database's mapping instead of
                                    // the DownloadInstallResult names.
                                    case UpdateTaskStatus.installing:
                                        resultitem.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.installing.ToString());
                                        break;
                                    case UpdateTaskStatus.downloading:
                                        resultitem.actionResult = UpateTaskListDataBase.GetStatusStringForResponse(UpdateTaskStatus.downloading.ToString());
                                        break;
                                    // An unrecognised status is logged, but the item is still
                                    // added with only its PackageID set and no actionResult.
                                    default:
                                        logger.Info(string.Format("haven't found status:{0}", updt.Status));
                                        break;
                                }
                                if (bFailed)
                                {
                                    // Items that failed or were canceled have their first matching
                                    // Update canceled, matched by Update.Id, and pending status is
                                    // then changed through a fresh installer-process instance.
                                    Tvsu.Engine.Process.PackageInstallerProcess processInstaller = new Tvsu.Engine.Process.PackageInstallerProcess();
                                    List<Update> updateList = result.Item1.Where(u => u.Id == updt.PackageID).ToList();
                                    if (updateList != null && updateList.Count > 0)
                                    {
                                        var currentUpdate = updateList[0];
                                        if (currentUpdate != null)
                                        {
                                            processInstaller.CancelUpdate(currentUpdate);
                                        }
                                    }
                                    processInstaller.ChangePendingStatus();
                                }
                                // Makes the failure sticky. For example, with statuses
                                // downloadfailed and then installed, the second item sets bFailed
                                // to false, and this line restores it to true.
                                bFailed = bFailed || bPrevFailed;
                                resultitemlist[resultitemcount] = resultitem;
                                resultitemcount++;
                            }
                            // A single failed or canceled package, or a canceled one alone, makes
                            // the overall status SomethingFailed; packages still installing or
                            // downloading do not.
                            if (bFailed)
                            {
                                responseXml.Status = Convert.ToUInt32(ResultStatus.SomethingFailed).ToString();
                            }
                            else
                            {
                                responseXml.Status = Convert.ToUInt32(ResultStatus.Completed).ToString();
                            }
                            responseXml.UpdateResultItem = resultitemlist;
                        }
                        else
                        {
                            // A null status list is treated as an exception. The response gets no
                            // result items, and the shared task stage is marked so that later
                            // status queries see the exception.
                            responseXml.Status = Convert.ToUInt32(ResultStatus.Exception).ToString();
                            logger.Info("Exception StartDownLoadAndInstall");
                            UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.ExceptionHappend);
                        }
                        var updateArray = result.Item1;
                        // RebootNeeded is set only when a processed update whose reboot type is
                        // AnyTime or Delayed ended as InstalledNeedReboot. Other reboot types
                        // never set it, and if nothing matches, it keeps its default value.
                        if (updateArray != null && updateArray.Count(u => (u.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.AnyTime
                                                                    || u.Package.Reboot.Type == Tvt.XmlPackageProcessor.RebootType.Delayed)
                                                                    && u.Status == UpdateStatus.InstalledNeedReboot) > 0)
                        {
                            responseXml.RebootNeeded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is only logged, together with the request. The method still
                // returns the response as it was built up to that point, along with whatever
                // thread status was set.
                logger.Info(string.Format("Exception while handling DownloadAndInstallUpdates contract request.\r\n" +
                              "{0}\r\n" +
                              " exception info:{1}",
                              requestXml,
                              ex.ToString()));
            }
            // Status values are the numeric ResultStatus codes written as decimal text, not enum
            // names.
            return Tuple.Create(responseXml, retStatus);
        }

        #endregion
    }
}
