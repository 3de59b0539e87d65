/*
 * Handles control requests and power events for the update agent, and turns engine progress
 * callbacks into status notifications. A control request is routed by its type string to a cancel,
 * pause or resume call on the plugin controller. Cancels also update the shared task-list database
 * so later status reads match. Suspend cancels a running search or download. Resume waits, runs
 * the update-task check, then tries to release keep-alive and unload the add-in. Search, download,
 * install and detect-install callbacks each build a status response, store it under a lock, and
 * forward it to a registered delegate when progress reporting is on.
 */
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.ErrorCode;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.Logic;
using Tvsu.Environment;
using Tvsu.Beans;
using Tvt.DataTypes;
using Tvt.Util;
using Tvsu.Engine;
using GarneVel.SystemUpdateAddin.Config;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using Tvsu;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.Dock;
using Microsoft.Win32;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        #region ControlUpdateProgress
        /// <summary>
        /// Returns a response whose controlreturn is set only for the handled control types. A null
        /// request, an unknown type or a thrown exception gives a response with controlreturn left
        /// unset, and exceptions are only logged.
        /// </summary>
        public ControlUpdateResponse SystemUpdate_ControlUpdateProgress(ControlUpdateRequest requestXml)
        {
            ControlUpdateResponse response = new ControlUpdateResponse();
            try
            {
                if (requestXml != null)
                {
                    Modern.Contracts.SystemOptimization.SystemUpdate.ControlReturn controlReturn = new Modern.Contracts.SystemOptimization.SystemUpdate.ControlReturn();
                    bool result = false;
                    // The match is an exact, case-sensitive string comparison on the control type.
                    // Each handled case echoes that same type string back in controlreturn.
                    switch (requestXml.control.type)
                    {
                        case "CancelSearch":
                            // The cancel flag is raised only while the stage is checking. Later
                            // stored status payloads still in that stage are then rewritten to a
                            // canceled code by the parameterless SendSystemUpdateStatusResponse.
                            string currentstage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                            if (currentstage == UpdateTaskStage.checking.ToString())
                            {
                                IsCancelingWhenChecking = true;
                                logger.Info("IsCancelingWhenChecking set true!");
                            }
                            PluginController.Instance.Cancel("Search");
                            // CancelSearch reports success whatever the Cancel call above
                            // returned.
                            controlReturn.type = "CancelSearch";
                            controlReturn.Status = Result.Success.ToString();
                            response.controlreturn = controlReturn;
                            // Resetting the session id and storing a GetList_Failed result with
                            // null UpdateInfo means a later read of the check result sees a failed
                            // search with no update list.
                            UpateTaskListDataBase.Instance.SetUpdateTaskSessionId(0);
                            CheckForUpdatesResult CheckForUpdatesResult = new CheckForUpdatesResult();
                            CheckForUpdatesResult.Status = Convert.ToUInt32(ProgressThread.ResultStatus.GetList_Failed).ToString();
                            CheckForUpdatesResult.UpdateInfo = null;
                            UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(CheckForUpdatesResult);
                            break;

                        case "PauseDownload":
                            // Status mirrors the controller's boolean: true maps to Result.Success
                            // and false to Result.Failure. The same mapping is used by the other
                            // non-search cases.
                            result = PluginController.Instance.PauseDownload();
                            controlReturn.type = "PauseDownload";
                            controlReturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            response.controlreturn = controlReturn;
                            break;

                        case "ResumeDownload":
                            result = PluginController.Instance.ResumeDownload();
                            controlReturn.type = "ResumeDownload";
                            controlReturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            response.controlreturn = controlReturn;
                            break;
                        case "CancelDownload":
                            {
                                result = PluginController.Instance.Cancel("Download");
                                controlReturn.type = "CancelDownload";
                                controlReturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                                response.controlreturn = controlReturn;
                                // The stage is reset to idle, the status list cleared and the
                                // instance flag dropped only when the cancel succeeded. A failed
                                // cancel leaves the recorded stage and list as they were.
                                if (result)
                                {
                                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                                    UpateTaskListDataBase.Instance.ClearUpdateStatusList();
                                    Set_IsInstancesRunning(false);
                                }
                            }
                            break;
                        case "InstallCancel":
                            result = PluginController.Instance.Cancel("Install");
                            controlReturn.type = "InstallCancel";
                            controlReturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            response.controlreturn = controlReturn;
                            // Unlike CancelDownload, the instance flag is cleared whatever Cancel
                            // returns, and the task stage is not touched here.
                            Set_IsInstancesRunning(false);
                            break;
                        case "CloseUI":
                            // CloseUI goes through the same Cancel entry point with its own key
                            // and changes no local state.
                            result = PluginController.Instance.Cancel("CloseUI");
                            controlReturn.type = "CloseUI";
                            controlReturn.Status = result ? Result.Success.ToString() : Result.Failure.ToString();
                            response.controlreturn = controlReturn;
                            break;
                        // Unknown types leave controlreturn null in the returned response.
                        default:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling ControlUpdateProgress contract request.\r\n{0}\r\n exception info:{1}", requestXml, ex.ToString()));
            }

            return response;
        }

        #endregion

        /// <summary>
        /// Starts install detection with a progress callback and records the suspend flags in the
        /// environment manager. A download or search in progress is cancelled and the instance flag
        /// cleared. An install is left running and only marked with IsSuspendWhenInstall, which
        /// HandleResumeEvent reads to skip its own check.
        /// </summary>
        public void HandleSuspendEvent()
        {
            try
            {
                logger.Info("HandleSuspendEvent");
                UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack);
                string _CurrentStage = UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                logger.Info("HandleSuspendEvent" + " - " + "current stage is " + _CurrentStage);
                // Clearing IsSuspendWhenInstall first means it ends up true only when the stage
                // read just above is installing.
                EnvironmentManager.Instance.IsSuspendWhenInstall = false;
                EnvironmentManager.Instance.IsSystemSuspend = true;
                EnvironmentManager.Instance.IsSystemResume = false;

                if (UpdateTaskStage.downloading.ToString() == _CurrentStage)
                {
                    // The cancel result is not checked; the instance flag is cleared even if the
                    // cancel fails.
                    PluginController.Instance.Cancel("Download");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.checking.ToString() == _CurrentStage)
                {
                    PluginController.Instance.Cancel("Search");
                    Set_IsInstancesRunning(false);
                }
                else if (UpdateTaskStage.installing.ToString() == _CurrentStage)
                {
                    EnvironmentManager.Instance.IsSuspendWhenInstall = true;
                }
            }
            catch (Exception ex)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleSuspendEvent " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the resume flags and time, then, unless an install was interrupted by suspend,
        /// sleeps and runs CheckUpdateTasklist with keep-alive requested. After the check, or after
        /// a caught exception, it clears the instance flag, releases keep-alive and tries to
        /// unload; both releases can decline. The early returns skip that cleanup entirely.
        /// </summary>
        public async void HandleResumeEvent()
        {
            try
            {
                EnvironmentManager.Instance.IsSystemSuspend = false;
                EnvironmentManager.Instance.IsSystemResume = true;
                EnvironmentManager.Instance.ResumeDateTime = DateTime.Now;
                logger.Info("HandleResumeEvent");
                // An install interrupted by suspend is left alone. Returning here skips the wait,
                // the check and the release steps at the end.
                if (EnvironmentManager.Instance.IsSuspendWhenInstall)
                {
                    return;
                }

                // The wait is 5000 ms when either monitored process is running and 120000 ms
                // otherwise. Thread.Sleep blocks the calling thread for that time, because it runs
                // before the first await.
                if (IsVantageRunning() || Tools.IsVantage3Running())
                {
                    //if Vantage is running, we will wait 5 seconds, because there has contract 
                    Thread.Sleep(5000);
                }
                else
                {
                    Thread.Sleep(120000); //wait 2 min to check updates
                }

                // A check already in progress wins. Returning here also skips clearing the flag,
                // so the running instance keeps it set.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("HandleResumeEvent" + " - " + "Instances is running!");
                    return;
                }
                // LaunchMode is set to the timer trigger only when nothing set it earlier, so an
                // existing launch mode is kept.
                if (string.IsNullOrEmpty(MetricEventFactory.LaunchMode))
                {
                    MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.timer.ToString();
                }
                // Keep-alive is requested before the awaited check so the add-in stays loaded
                // while it runs; CancelKeepAlive below releases it.
                AddinEnvironment.RequestKeepAlive();
                await CheckUpdateTasklist(null);
            }
            catch (Exception ex)
            {
                logger.Severe("Exception: SystemUpdateAgent-HandleResumeEvent " + ex.Message);
            }

            // Reached after a completed check or a caught exception, but not after either early
            // return.
            logger.Info("HandleResumeEvent" + " - " + "Set IsInstancesRunning as false");
            Set_IsInstancesRunning(false);

            // Release order is keep-alive first, then unload. Each call re-checks its own blocking
            // conditions and may return false without acting.
            CancelKeepAlive();

            UnloadAddin();
        }

        /// <summary>
        /// Unload Plugin when not in use
        /// </summary>
        public bool UnloadAddin(bool forContract = false)
        {
            // Returns true only after AddinEnvironment.Exit has been called. It returns false when
            // a third-party contract request is running, a delayed restart is running or an
            // instance is running. It also returns false when forContract is false and a monitored
            // process is running, or when any check throws.
            try
            {
                var thirdContractReqRunning = ContractAgent.CheckThirdRequestRunning();

                if (thirdContractReqRunning)
                {
                    return false;
                }

                if (_isDelayedRestartRunning)
                {
                    logger.Info("The delayed restart is running, not to unload plugin");
                    return false;
                }

                if (GetInstanceRunningValue())
                {
                    logger.Info("Could not Unload the Addin, there is an instance running");
                    return false;
                }

                // Passing forContract true skips the process check, so the add-in can exit even
                // while the monitored processes run.
                if (!forContract)
                {
                    if (IsVantageRunning() || Tools.IsVantage3Running())
                    {
                        return false;
                    }
                }
                logger.Info("Unload SystemUpdatePlugin");
                // The logged value is always false at this point, since true returned earlier.
                logger.Info($"CheckThirdRequestRunning: {thirdContractReqRunning}");
                AddinEnvironment.Exit();
                return true;
            }
            catch (Exception ex)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Releases the keep-alive request under the same guards as UnloadAddin, plus a refusal
        /// while dock WMI work is running; it does not look at the monitored processes. Returns
        /// true only when AddinEnvironment.CancelKeepAlive was called; a thrown exception gives
        /// false.
        /// </summary>
        public bool CancelKeepAlive()
        {
            try
            {
                var thirdContractReqRunning = ContractAgent.CheckThirdRequestRunning();
                if (thirdContractReqRunning)
                {
                    return false;
                }
                if (_isDelayedRestartRunning)
                {
                    logger.Info("The delayed restart is running, not to CancelKeepAlive addin");
                    return false;
                }

                // The dock flag is read under DockAutoUpdate.isDockWMILock, the same lock its
                // writers use, and the lock is released before the instance check.
                lock (DockAutoUpdate.isDockWMILock)
                {
                    if (DockAutoUpdate.isDockWMIRunning)
                    {
                        logger.Info("Dock WMI function is running, not to CancelKeepAlive addin");
                        return false;
                    }
                }


                if (GetInstanceRunningValue())
                {
                    logger.Info("Could not CancelKeepAlive the Addin, there is an instance running");
                    return false;
                }

                logger.Info("Cancel keepalive SystemUpdateAddin");
                logger.Info($"CheckThirdRequestRunning: {thirdContractReqRunning}");
                AddinEnvironment.CancelKeepAlive();
                return true;
            }
            catch (Exception ex)
            {
                logger.Severe("Exception is generated when CancelKeepAlive : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each call builds a new agent over a new EnvironmentUtilitiesWrapper; nothing is cached
        /// here.
        /// </summary>
        private DeferUpdatesAgent CreateDeferAgent()
        {
            return DeferUpdatesAgent.Create(new Common.tvt_util.EnvironmentUtilitiesWrapper());
        }


        /// <summary>
        /// Same pattern as CreateDeferAgent: a new schedule agent with its own wrapper per call.
        /// </summary>
        private ScheduleUpdateBaseAgent CreateScheduleAgent()
        {
            return ScheduleUpdateBaseAgent.Create(new Common.tvt_util.EnvironmentUtilitiesWrapper());
        }

        /// <summary>
        /// Builds the schedule XML reader from a new file wrapper, the shared EnvironmentManager
        /// instance, a new subscription config object and this agent's logger.
        /// </summary>
        private ScheduleUpdateXMLReader CreateScheduleXMLReader()
        {
            FileWrapper fileIO = new FileWrapper();
            ConfigScheduleTaskSubscription configData = new ConfigScheduleTaskSubscription();
            return new ScheduleUpdateXMLReader(fileIO, EnvironmentManager.Instance, configData, logger);
        }

        /// <summary>
        /// Combines a new registry helper and a new schedule tool wrapper into the active-hours
        /// component, sharing this agent's logger.
        /// </summary>
        private IScheduleUpdateActiveHours CreateScheduleUpdateActiveHours()
        {
            RegistryHelper registryDAO = new RegistryHelper();
            Tool_ScheduleWrapper scheduleWrapper = new Tool_ScheduleWrapper();
            return new ScheduleUpdateActiveHours(registryDAO, scheduleWrapper, logger);
        }

        /// <summary>
        /// Returns true when at least one process with that name exists. An exception from the
        /// process query is logged and treated as not running.
        /// </summary>
        private bool IsVantageRunning()
        {
            try
            {
                Process[] processlist = Process.GetProcessesByName("Evritra.Discovery");
                if (processlist != null)
                {
                    if (processlist.Length >= 1)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Severe("Exception is generated when UnloadPlugin : " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// A non-empty SimulatedUapVersion overrides the package query and is returned as-is.
        /// Otherwise the installed package for the family name is looked up. No package, or a
        /// failed lookup, gives an empty string, and failures are logged.
        /// </summary>
        private string GetCurrentUWPVersion(string familyName)
        {
            if (!String.IsNullOrEmpty(EnvironmentManager.Instance.SimulatedUapVersion))
            {
                return EnvironmentManager.Instance.SimulatedUapVersion;
            }
            else
            {
                string Version = "";
                try
                {
                    PackageInformation pkgInfo = new PackageLocator().GetInstalledPackagesByFmailyName(familyName);
                    if (pkgInfo != null)
                    {
                        Version = pkgInfo.AppVersion.ToString();
                    }
                }
                catch (Exception er)
                {
                    Evritra.VantageService.Utilities.LogUtil.Logger.Error("Failed to get " + familyName + " version," + er.Message);
                }

                return Version;
            }
        }

        /// <summary>
        /// Tries the three family names in order and returns the first non-empty version.
        /// isForEnterprise becomes true only when the first two give nothing and the third gives a
        /// version. With a simulated version set, the first lookup already returns it, so
        /// isForEnterprise stays false.
        /// </summary>
        private string GetCurrentVantageVersion(ref bool isForEnterprise)
        {
            string version = string.Empty;
            isForEnterprise = false;

            version = GetCurrentUWPVersion(SystemUpdateAgent.UAP_FAMILYNAME);
            if (string.IsNullOrEmpty(version))
            {
                version = GetCurrentUWPVersion(SystemUpdateAgent.UAP_FAMILYNAME_BETA);
                if (string.IsNullOrEmpty(version))
                {
                    version = GetCurrentUWPVersion(SystemUpdateAgent.UAP_VANTAGE_LE_FAMILYNAME);
                    if (!string.IsNullOrEmpty(version))
                    {
                        isForEnterprise = true;
                    }
                }
            }
            return version;
        }

        /// <summary>
        /// Does nothing when no caller registered the search delegate. Otherwise it sends the step
        /// and percentage twice: once through the shared status path, and once straight to the
        /// delegate as a notification carrying the search progress JSON. Exceptions are swallowed.
        /// </summary>
        private void SystemUpdate_GetAvailableUpdateCallBack(SEARCH_PROGRESS_INFO msg_info)
        {
            if (_getavailableupdatesdelegate == null)
            {
                return;
            }

            try
            {
                SearchProgressResponse searchProgressResponse = new SearchProgressResponse();
                searchProgressResponse.CurrentStep = msg_info.CurrentStep.ToString();
                Response response = new Response
                {
                    ErrorCode = ErrorCodes.NO_ERROR,
                    ErrorDesc = "Succeed",
                    Percentage = msg_info.Percentage,
                    Payload = searchProgressResponse.ToJson(),
                    Type = ResponseType.Notification
                };
                // The shared status update runs before the direct delegate call, so the stored
                // current status already holds this step when the caller is notified.
                SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.SearchProgress, msg_info.Percentage.ToString(), searchProgressResponse, null, null);
                _getavailableupdatesdelegate(response);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Passed to BeginToDetectInstall in HandleSuspendEvent. Only calls with isReport true
        /// become a DetectInstallProgress status; other percentages are dropped.
        /// </summary>
        private void SystemUpdate_DetectInstallCallBack(int percentage, bool isReport)
        {
            try
            {
                {
                    if (isReport)
                    {

                        SendSystemUpdateStatusResponse(SystemUpdateAgent.PROGRESS_TYPE.DetectInstallProgress, percentage.ToString(), null, null, null);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SystemUpdate_DetectInstallCallBack " + ex.Message);
            }
        }

        /// <summary>
        /// None is what the download/install callback passes on when the action type is neither
        /// download nor install.
        /// </summary>
        public enum PROGRESS_TYPE { None, SearchProgress, DownloadProgress, InstallProgress, DetectInstallProgress };
        /// <summary>
        /// Builds a status payload through ConstructSystemUpdateStatusResponse and stores it as the
        /// current status. It pushes the status to the delegate only when _IsReportProgress is set;
        /// a stored status can still be sent later by the parameterless overload.
        /// </summary>
        public void SendSystemUpdateStatusResponse(PROGRESS_TYPE progresstype, string Percentage, SearchProgressResponse searchprogress, DownloadProgressResponse downloadprogress, InstallProgressResponse installprogress)
        {
            try
            {
                SystemUpdateStatusResponse systemUpdateStatusResponse = new SystemUpdateStatusResponse();
                systemUpdateStatusResponse = ConstructSystemUpdateStatusResponse(progresstype, Percentage, searchprogress, 
                    downloadprogress, installprogress, null);

                // Percentage is parsed from the string the callers built with ToString. A
                // non-numeric string throws FormatException, which the catch logs, and the current
                // status is then left unchanged.
                Response response = new Response()
                {
                    ErrorCode = ErrorCodes.NO_ERROR,
                    ErrorDesc = "Succeed",
                    Percentage = int.Parse(Percentage),
                    Payload = systemUpdateStatusResponse.ToJson(),
                    Type = ResponseType.Notification
                };


                SetCurrentStatusResponse(response);

                if (_IsReportProgress)
                {
                    SendSystemUpdateStatusResponse();
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendSystemUpdateStatusResponse " + ex.Message);
            }

        }

        /// <summary>
        /// Every access to _currentStatusResponse goes through _currentStatusResponseLock. The send
        /// path holds the same lock while it edits and sends, so these setters never interleave
        /// with it.
        /// </summary>
        private void ResetCurrentStatusResponse()
        {
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = null;
            }
        }

        private void SetCurrentStatusResponse(Response value)
        {
            lock (_currentStatusResponseLock)
            {
                _currentStatusResponse = value;
            }
        }

        /// <summary>
        /// Returns null before any status was stored or after a reset.
        /// </summary>
        private Response GetCurrentStatusResponse()
        {
            lock (_currentStatusResponseLock)
            {
                return _currentStatusResponse;
            }
        }

        /// <summary>
        /// Does nothing when no delegate is registered or nothing is stored. While the
        /// search-cancel flag is set, a stored payload whose status is checking gets its StatusCode
        /// replaced with GetList_Canceled before sending. The lock is held across the edit and the
        /// delegate call, so the setters wait until the delegate returns.
        /// </summary>
        public void SendSystemUpdateStatusResponse()
        {
            try
            {
                if (_systemupdatestatusdelegate != null)
                {
                    lock (_currentStatusResponseLock)
                    {
                        if (_currentStatusResponse != null)
                        {
                            if (IsCancelingWhenChecking)
                            {
                                var obj = Evritra.VantageService.Utilities.SerializeUtil.Serialization<SystemUpdateStatusResponse>.FromJson(_currentStatusResponse.Payload);
                                if (obj != null)
                                {
                                    if (obj.status == UpdateTaskStage.checking.ToString())
                                    {
                                        obj.StatusCode = Convert.ToUInt32(ProgressThread.ResultStatus.GetList_Canceled).ToString();
                                        // The rewritten payload is saved back into the stored
                                        // response, so later sends of it carry the canceled code
                                        // too.
                                        _currentStatusResponse.Payload = obj.ToJson();
                                    }
                                }
                            }
                            _systemupdatestatusdelegate(_currentStatusResponse);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendSystemUpdateStatusResponse NoArgs" + ex.Message);
            }
        }

        public enum MSG_TYPE { GetAvailableUpdate, DownloadAndInstall };
        /// <summary>
        /// Sends one notification at 100 percent whose payload is just the data type name for the
        /// message type; nothing is sent for a null callback. An unmapped message type falls back
        /// to the search progress data type and is logged.
        /// </summary>
        public void SendProgressMsgIfInstanceIsRunning(Action<Response> intermediateResponseFunction, MSG_TYPE msgtype)
        {
            if (intermediateResponseFunction == null)
            {
                return;
            }
            try
            {
                String DataType = string.Empty;
                switch (msgtype)
                {
                    case MSG_TYPE.GetAvailableUpdate:
                        DataType = Modern.Contracts.SystemOptimization.SystemUpdate.ContractConstants.Get.DataTypeSearchProgress;
                        break;
                    case MSG_TYPE.DownloadAndInstall:
                        DataType = Modern.Contracts.SystemOptimization.SystemUpdate.ContractConstants.Get.DataTypeDownloadProgress;
                        break;
                    default:
                        DataType = Modern.Contracts.SystemOptimization.SystemUpdate.ContractConstants.Get.DataTypeSearchProgress;
                        logger.Info("error msgtype " + msgtype.ToString());
                        break;
                }

                Response response = new Response
                {
                    ErrorCode = ErrorCodes.NO_ERROR,
                    ErrorDesc = "Succeed",
                    //anyway we will set percent as 100, because the UI need 100 to show the download/install is done
                    //after that we will update UI to custom UI
                    Percentage = 100,
                    Payload = DataType,
                    Type = ResponseType.Notification
                };
                intermediateResponseFunction(response);
            }
            catch (Exception ex)
            {
                logger.Info("Exception: SendProgressMsgIfInstanceIsRunning " + ex.Message);
            }
        }

        /// <summary>
        /// Turns a download or install report into a status payload carrying the current update
        /// task list. It stores that payload through SendSystemUpdateStatusResponse and forwards it
        /// to the download-and-install delegate, doing nothing when that delegate is null. For
        /// another action type the payload is empty, the percentage stays 0 and the type stays
        /// None, yet both sends still run. Exceptions are swallowed.
        /// </summary>
        private void SystemUpdate_DownloaderAndInstallCallBack(DOWNLOAD_AND_INSTALL_PROGRESS_INFO msg_info)
        {
            if (_downloadandinstalldelegate == null)
            {
                return;
            }

            int percentage = 0;
            DownloadProgressResponse CurrentDataResponse = null;
            InstallProgressResponse CurrentDataResponse_Install = null;
            string strCurrentDataResponse = string.Empty;
            PROGRESS_TYPE progress_type = PROGRESS_TYPE.None;
            try
            {

                switch (msg_info.CurrentActionType)
                {
                    case CURRENT_ACTION_TYPE.DOWNLOAD:
                        {

                            progress_type = PROGRESS_TYPE.DownloadProgress;
                            CurrentDataResponse = new DownloadProgressResponse();
                            // Sizes and counts go out as strings, while the percentage is kept as
                            // the int from the download report.
                            CurrentDataResponse.DownloadSize = msg_info.DownloadProgress.DownloadSize.ToString();
                            CurrentDataResponse.TotalSize = msg_info.DownloadProgress.TotalSize.ToString();
                            CurrentDataResponse.TotalNumber = msg_info.DownloadProgress.TotalNumber.ToString();
                            CurrentDataResponse.UpdateTaskList = GetUpdateTaskList();
                            strCurrentDataResponse = CurrentDataResponse.ToJson();
                            percentage = msg_info.DownloadProgress.Percentage;
                        }
                        break;
                    case CURRENT_ACTION_TYPE.INSTALL:
                        {
                            progress_type = PROGRESS_TYPE.InstallProgress;
                            CurrentDataResponse_Install = new InstallProgressResponse();
                            CurrentDataResponse_Install.PackageID = msg_info.InstallProgress.PackageID;
                            CurrentDataResponse_Install.DownloadNumber = msg_info.InstallProgress.DownloadNumber.ToString();
                            CurrentDataResponse_Install.TotalNumber = msg_info.InstallProgress.TotalNumber.ToString();
                            CurrentDataResponse_Install.UpdateTaskList = GetUpdateTaskList();
                            strCurrentDataResponse = CurrentDataResponse_Install.ToJson();
                            percentage = msg_info.InstallProgress.Percentage;
                        }
                        break;
                    default:
                        logger.Info("Exception: msg_info.CurrentActionType :" + msg_info.CurrentActionType.ToString());
                        break;
                }

                Response response = new Response
                {
                    ErrorCode = ErrorCodes.NO_ERROR,
                    ErrorDesc = "Succeed",
                    Percentage = percentage,
                    Payload = strCurrentDataResponse,
                    Type = ResponseType.Notification
                };

                // Only the payload object matching progress_type is non-null, so
                // ConstructSystemUpdateStatusResponse receives just the one for the current
                // action.
                SendSystemUpdateStatusResponse(progress_type, percentage.ToString(), null, CurrentDataResponse, CurrentDataResponse_Install);
                _downloadandinstalldelegate(response);
            }
            catch (Exception ex)
            {

            }

        }
        /// <summary>
        /// Produces one line per update: the title followed by the reboot type as its integer
        /// value, or the text null when the package has no reboot info. An update titled A with
        /// reboot type value 3 gives the line A[reboot type 3]. An empty array gives an empty
        /// string.
        /// </summary>
        private string GetUpdateListAsString(Update[] ups)
        {
            StringBuilder sb = new StringBuilder();
            string rebootType = null;
            foreach (var up in ups)
            {
                if (up.Package.Reboot != null)
                {
                    rebootType = ((int)up.Package.Reboot.Type).ToString();
                }
                else
                {
                    rebootType = "null";
                }

                sb.AppendFormat("{0}[reboot type {1}]\r\n", up.Title, rebootType);
            }

            return sb.ToString();
        }
        /// <summary>
        /// Logs each non-null list separately with its length and per-update lines. Null lists are
        /// skipped, and an empty list logs a length of 0.
        /// </summary>
        private void LogDownloadAndInstallUpdatesInfo(Update[] DownloadOnlyList, Update[] InstallOnlyList, Update[] DownloadAndInstallList)
        {
            if (DownloadOnlyList != null)
            {
                logger.Info(string.Format("DownloadOnly update list:\r\nlength: {0}\r\n{1}",
                    DownloadOnlyList.Length,
                    GetUpdateListAsString(DownloadOnlyList)));
            }
            if (InstallOnlyList != null)
            {
                logger.Info(string.Format("InstallOnly update list:\r\nlength: {0}\r\n{1}",
                    InstallOnlyList.Length,
                    GetUpdateListAsString(InstallOnlyList)));
            }
            if (DownloadAndInstallList != null)
            {
                logger.Info(string.Format("DownloadAndInstall update list:\r\nlength: {0}\r\n{1}",
                    DownloadAndInstallList.Length,
                    GetUpdateListAsString(DownloadAndInstallList)));
            }
        }
        /// <summary>
        /// Returns null unless auto-update cancel is supported. When supported, it returns the
        /// check-schedule-status option while a scheduled download-and-install is in progress. It
        /// also returns it when progress is being reported and that scheduled run was canceled.
        /// Example: status DownloadAndInstallCanceled with isReportProgress false gives null.
        /// </summary>
        private Action<SystemUpdateOptions>[] ConfigGetStatusOptions(bool isReportProgress) 
        {
            Action<SystemUpdateOptions>[] configOptions = null;

            if (EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                if (ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallInProgress ||
                        (isReportProgress && ScheduleUpdateStatusManager.Instance.Status == ScheduleUpdateStatus.DownloadAndInstallCanceled))
                {
                    configOptions = new Action<SystemUpdateOptions>[] {
                           SystemUpdateOptions.WithCheckScheduleUpdateStatus(true) };
                }
            }

            return configOptions;
        }
    }



}
