/*
 * Handles the scheduling side of the system update add-in: it persists and reads the update
 * schedule XML, runs a scheduled update when a task-scheduler event arrives, filters and orders
 * packages for automatic download and install, and publishes dock firmware details to WMI. A
 * single instance-running flag guarded by thisLock is shared by all of these. OnScheduleEvent
 * claims that flag, waits for any run already in progress, and honours LDM control, AD policy and
 * Windows active hours. It then checks the task list and calls SearchAndDownloadInstallUpdates,
 * and always releases the flag before unloading the add-in. Schedule reads prefer the saved
 * schedule file at _UpdateScheduleXmlPath and fall back to the plugin's default XML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.Utilities.Services;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.Subscription.SubArgs;
using Evritra.VantageService.Utilities.RegistryUtil;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.Defer;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvsu.WMI.Dock;
using Tvt.Util;
using Tvt.Util.Enum;
using System.Xml.Linq;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Serializes the problematic-package list and writes it to _SentMetricOfPackage. Returns
        /// false, after logging, when serialization, parsing or saving throws.
        /// </summary>
        internal bool SetProblematicPackages(ProblematicPackages problematicPackages)
        {
            bool ret = true;
            try
            {
                string strXml = Serializer.Serialize(problematicPackages);
                // A null serializer result becomes an empty string, which XDocument.Parse rejects,
                // so that case also ends in the catch block and returns false.
                XDocument packagesToSave = XDocument.Parse(strXml ?? string.Empty);
                packagesToSave.Save(_SentMetricOfPackage);
            }
            catch (Exception)
            {
                logger.Logger.Log(Tvt.Util.Log.Level.Error, "Error saving the file ProblematicUpdates.xml.");
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Acts as an atomic test-and-set under thisLock. It returns the previous flag value and,
        /// when that value was false, marks an instance as running. A false result therefore means
        /// the caller now owns the run and must release it later with
        /// Set_IsInstancesRunning(false).
        /// </summary>
        public bool Get_IsInstancesRunning()
        {
            bool res = false;
            lock (thisLock)
            {
                res = _isInstanceRunning;
                if (!_isInstanceRunning)
                {
                    _isInstanceRunning = true;
                }
            }
            return res;
        }
        /// <summary>
        /// The current status response is reset before the lock is taken. While a delayed restart
        /// is running, the flag is left unchanged, so a release call in that state does not clear
        /// it.
        /// </summary>
        public void Set_IsInstancesRunning(bool val)
        {
            ResetCurrentStatusResponse();
            lock (thisLock)
            {
                if (!_isDelayedRestartRunning)
                {
                    _isInstanceRunning = val;
                }
            }
        }

        /// <summary>
        /// Reads the flag under the same lock without claiming it, unlike Get_IsInstancesRunning.
        /// </summary>
        public bool GetInstanceRunningValue()
        {
            lock (thisLock)
            {
                return _isInstanceRunning;
            }
        }

        /// <summary>
        /// Merges the requested schedule items into a clone of the saved schedule and compares the
        /// result with the saved data. The scheduled task is recreated only when Compare returns 1,
        /// while any non-zero result rewrites the XML.
        /// </summary>
        public ScheduleResponse SystemUpdate_SetUpdateSchedule(SetScheduleRequest requestXml)
        {
            UpdateScheduleXMLData requestUpdateScheduleData = requestXml.ToUpdateScheduleXMLData();
            ScheduleResponse scheduleResponse = new ScheduleResponse();
            bool isChanged = false;
            try
            {
                // Prefers the saved schedule file and falls back to the plugin's default path. If
                // neither file exists, the response status is Failure and nothing is written.
                var savedPath = File.Exists(_UpdateScheduleXmlPath) ? _UpdateScheduleXmlPath : _ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
                if (File.Exists(savedPath))
                {
                    var savedXMLData = _ScheduleUpdateXMLReader?.ReadXMLOrDefault(savedPath);
                    if (savedXMLData == null)
                    {
                        throw new Exception("savedXMLData is null");
                    }
                    // The merge works on a clone, so savedXMLData stays as the baseline for
                    // Compare.
                    var currentScheduleData = savedXMLData.Clone();
                    currentScheduleData.Merge(requestUpdateScheduleData);
                    int iScheduleChanged = currentScheduleData.Compare(savedXMLData);
                    // Only a Compare result of exactly 1 recreates the auto-update task from the
                    // merged trigger, enabled when the switch is ON. Any other non-zero value
                    // still sets isChanged, so the XML is rewritten without touching the task.
                    if (iScheduleChanged == 1)
                    {
                        new ConfigScheduleTaskSubscription().CreateAutoUpdateTaskSchedule(currentScheduleData.ToScheduleTrigger(), currentScheduleData.ScheduleSwitchState == ScheduleSwitch.ON);
                    }
                    scheduleResponse.Status = Result.Success.ToString();
                    isChanged = iScheduleChanged != 0;
                    // From here on, the merged data rather than the raw request is what UpdateXml
                    // persists.
                    requestUpdateScheduleData = currentScheduleData;
                }
                else
                {
                    scheduleResponse.Status = Result.Failure.ToString();     
                }
            }
            catch (Exception ex)
            {
                // After an exception the status stays unset, so neither the Success check nor the
                // XML update below takes effect.
                logger.Warning("SystemUpdate_SetUpdateSchedule - Error: " + ex.Message);
            }
            logger.Info("SystemUpdate_SetUpdateSchedule - status result: " + scheduleResponse.Status);
            if (Result.Success.ToString() == scheduleResponse.Status && isChanged)
            {
                //Do not change the order.
                //UpdateXml need to read IScheduleUpdateStateProvider.IsSupported to update Mode in the Xml,so move it inside of isChanged = true, so that we do not need to read each time call GetUpdateSchedule
                _ScheduleUpdateXMLReader.UpdateXml(requestUpdateScheduleData);
            }
            // The response echoes the request's items, not the merged schedule.
            scheduleResponse.ScheduleleItem = requestXml.ScheduleleItem;
            return scheduleResponse;
        }

        /// <summary>
        /// Returns the stored schedule items with status Success, or status Failure with no items
        /// when neither the saved file nor the plugin file exists or reading either one throws.
        /// </summary>
        public ScheduleResponse SystemUpdate_GetUpdateSchedule()
        {
            ScheduleResponse ret = new ScheduleResponse();
            ret.Status = Result.Failure.ToString();
            try
            {
                //try to add the schedule subscription in case of entering error status when registering both add scheduletask failed and subscribe settingchanged event failed 
                CreateScheduleSubscription();

                string pluginPath =_ScheduleUpdateXMLReader.GetUpdateScheduleXMLPluginPath();
                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    using (FileStream fs = File.Open(_UpdateScheduleXmlPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // DTD processing is ignored and no resolver is set, so loading the file
                        // fetches no external entities. Whitespace-only nodes are dropped before
                        // the document is handed to the serializer.
                        XmlReaderSettings settings = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (XmlReader read = XmlReader.Create(fs, settings))
                        {
                            var schedule = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(read).ToString());
                            ret.Status = Result.Success.ToString();
                            ret.ScheduleleItem = schedule.ScheduleleItem;
                        } 
                    }
                }
                else if (File.Exists(pluginPath))
                {
                    using (FileStream fs = File.Open(pluginPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        XmlReaderSettings settings = new XmlReaderSettings
                        {
                            DtdProcessing = DtdProcessing.Ignore,
                            XmlResolver = null,
                            CheckCharacters = false,
                            IgnoreWhitespace = true
                        };
                        using (XmlReader read = XmlReader.Create(fs, settings))
                        {
                            var schedule = Serializer.Deserialize<SetScheduleRequest>(XDocument.Load(read).ToString());
                            ret.Status = Result.Success.ToString();
                            ret.ScheduleleItem = schedule.ScheduleleItem;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Info(string.Format("Exception while handling GetUpdateSchedule contract request.\r\n{0}\r\n exception info:{1}", string.Empty, ex.ToString()));
            }
            return ret;
        }

        private void IgnoreProgressResponse(Response response)
        {
        }
        /// <summary>
        /// Returns true when the run-once task must be skipped: the policy disables run-once,
        /// monthly updates are enabled, or an AD auto-update trigger time is set (anything other
        /// than DateTime.MinValue).
        /// </summary>
        public static bool IsRunOnceTaskDisabled()
        {
            bool res = false;
            ADPolicyAgentWrapper adpolicy = new ADPolicyAgentWrapper(new RegistryHelper());
            if (ADPolicyAgent.RunOnceDisabled == true || adpolicy.MonthlyUpdateEnabled || adpolicy.AutoUpdateTriggerTime != DateTime.MinValue)
            {
                res = true;
            }

            return res;
        }
        /// <summary>
        /// event  handle entry
        /// </summary>
        public async Task OnScheduleEvent(string scheduleEventName)
        {
            // Event names are mostly compared case-insensitively with ToLowerInvariant. The
            // OnceTaskName check that sets IsFirstTimeScheduler uses string.Compare, which is
            // case-sensitive.
            logger.Info("OnScheduleEvent() Start:" + scheduleEventName);
            try
            {
                SetMetricsPreference();

                // Under LDM control, weekly and defer events remove the LDM schedule task and
                // clear the defer settings, then return before the instance flag is claimed.
                if (((scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant() ||
                        scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())) && 
                        EnvironmentManager.Instance.IsControlledByLDM())
                {
                    _ScheduleUpdateAgent?.DeleteScheduleTaskForLDM();
                    _DeferUpdatesAgent?.ClearDeferSettings();
                    return;
                }

                if (!EnvironmentUtilities.IsVantageInstalled() && !EnvironmentUtilities.IsVantageLEInstalled() && !EnvironmentUtilities.IsBaiyingInstalled())
                {
                    logger.Info("OnScheduleEvent: Vantage not installed!");
                    SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: Vantage not installed! error while starting schedule task");
                    Set_IsInstancesRunning(false);
                    UnloadAddin(false);
                    return;
                }
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant())
                {
                    // The pending-update once task deletes itself before any further checks.
                    // Later, the pending-once event is kept out of the search and install step.
                    ConfigScheduleTaskSubscription.Execute(new string[] { "DELETE_PENDING_ONCE" });
                }

                if (string.Compare(scheduleEventName, ConfigScheduleTaskSubscription.OnceTaskName) == 0)
                {
                    EnvironmentManager.IsFirstTimeScheduler = true;
                }

                // Claims the instance flag. When a run is already active, this event polls once a
                // minute for up to 5 attempts, about 5 minutes in all. Each poll is itself a
                // test-and-set, so the first false result claims the flag for this event.
                bool res = Get_IsInstancesRunning();
                if (res)
                {
                    int max_attempts = 5;
                    int attempts = 0;
                    while (res && attempts < max_attempts)
                    {
                        logger.Info(string.Format("OnScheduleEvent: instances is running! waiting it finished. Attempt: {0}", attempts));
                        attempts++;
                        await Task.Delay(1000 * 60);//wait for 60 seconds
                        res = Get_IsInstancesRunning();
                    }
                    // Still busy after 5 attempts: the event is abandoned with a metric, and the
                    // flag is left with the run that holds it.
                    if (res)
                    {
                        logger.Info("OnScheduleEvent: instances is still running!");
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: instances is still running! error while starting schedule task");
                        return;
                    }
                    else
                    {
                        logger.Info("OnScheduleEvent: instances finish running");
                    }
                }

                // Every return after this point calls OnScheduleUpdateStop, keeping start and stop
                // paired.
                ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStart();

                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.DeferTaskName.ToLowerInvariant())
                {
                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
                }
                else if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.OnceTaskName.ToLowerInvariant())
                {
                    //if monthly schedule or AD policy silent install or adpolicy detection, do not run this silent once
                    if (IsRunOnceTaskDisabled())
                    {
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: IsRunOnceTaskDisabled returned true!");
                        Set_IsInstancesRunning(false);
                        ConfigScheduleTaskSubscription.UpdateRunOnceScheduledTaskStatus();
                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();

                        UnloadAddin(false);
                        return;
                    }
                    // The once task is deleted only after the policy check has passed, so it fires
                    // a single time.
                    ConfigScheduleTaskSubscription.Execute(new[] { "DELETEONCE" });
                }
                if (scheduleEventName.ToLowerInvariant() == ConfigScheduleTaskSubscription.WeeklyTaskName.ToLowerInvariant())
                {
                    // Weekly events are checked against Windows active hours. When the scheduled
                    // time conflicts, this run is skipped and the task is moved to the hour range
                    // returned, possibly on the next day.
                    var res1 = _ScheduleUpdateActiveHours.GetChangeSchedulerTime();                    

                    ADPolicyAgentWrapper adpolicy = new ADPolicyAgentWrapper(new RegistryHelper());
                    var bAD = adpolicy.AutoUpdateTriggerTime != DateTime.MinValue;
                    //UDS will control it independently for Vantage LE, not need by SAU
                    if (EnvironmentUtilities.IsVantageLEInstalled() && bAD )
                    {
                        res1.NeedChangeSchedulerTime = false;
                    }
                    if (res1.NeedChangeSchedulerTime)
                    {
                        int modifiedHourStart = res1.ModifiedHourStart;
                        int modifiedHourEnd = res1.ModifiedHourEnd;
                        bool addDay = res1.AddDay;

                        string info = string.Format("Compared with Windows active hour setting. Need to skip current schedule task and reset schedule task time, new time between {0} and {1}, change day is {2}", modifiedHourStart, modifiedHourEnd, addDay);
                        logger.Info(info);
                        SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: Active hours - " + info);

                        _ScheduleUpdateAgent?.ChangeScheduleTime(modifiedHourStart, modifiedHourEnd, addDay);

                        // Reset the instance running status
                        Set_IsInstancesRunning(false);

                        ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();

                        UnloadAddin(false);
                        return;
                    }
                }
                // Metrics raised from here on use the SCHEDULED launch mode, including the
                // ScheduledIgnore exception sent by RemoveInstalledLastTimePackage.
                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.SCHEDULED.ToString();
                AddinEnvironment.RequestKeepAlive();

                var options = GetScheduleUpdateOptions();

                // CheckUpdateTasklist may leave the task list in a non-idle stage. The search and
                // install step runs only when the stage is idle afterwards.
                await CheckUpdateTasklist(options);
                if (UpateTaskListDataBase.Instance.GetUpdateTaskStage() == UpdateTaskStage.idle.ToString() && (scheduleEventName.ToLowerInvariant() != ConfigScheduleTaskSubscription.PendingUpdateOnceTaskName.ToLowerInvariant()))
                {
                    bool isDeferSupported = IsDeferSupported(scheduleEventName);

                    // Records the start time of this scheduled search in the registry, in the
                    // sortable "s" format with no time-zone offset.
                    new RegistryHelper().WriteValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\Evritra\\SystemUpdateAddin", "LastScheduleRunning", DateTime.Now.ToString("s"));
                    await SearchAndDownloadInstallUpdates(ExecuteType.Auto, null, null, null, isDeferSupported, options);
                }
            }
            catch (Exception ex)
            {
                var info = string.Format("Exception while handling OnScheduleEvent:  \r\n exception info:{0}", ex.ToString());
                logger.Info(info);
                SendMetricWhenScheduleTaskDidNotRun("SUAddin - OnScheduleEvent: General Exception - " + info);
            }

            // This cleanup runs after normal completion and after a caught exception. Early
            // returns perform their own cleanup instead.
            Set_IsInstancesRunning(false);
            CancelKeepAlive();

            ScheduleUpdateStatusManager.Instance.OnScheduleUpdateStop();
            UnloadAddin(false);
        }

        /// <summary>
        /// Defer applies only when the defer agent exists with DeferUpdateEnabled true, and the
        /// event is either the weekly task or the defer task.
        /// </summary>
        private bool IsDeferSupported(string scheduleEventName)
        {
            var deferEventNames = new List<string> { ConfigScheduleTaskSubscription.WeeklyTaskName, ConfigScheduleTaskSubscription.DeferTaskName };
            return _DeferUpdatesAgent?.DeferUpdateEnabled == true && (deferEventNames.ContainsInvariant(scheduleEventName));
        }

        public Action<SystemUpdateOptions>[] GetScheduleUpdateOptions()
        {
            Action<SystemUpdateOptions>[] scheduleUpdateOptions = null;

            bool isVantageLE = false;
            // Side effect: the current Vantage version is stored on EnvironmentManager; the
            // LE flag is discarded.
            EnvironmentManager.CurrentUapVersion = GetCurrentVantageVersion(ref isVantageLE);

            // Returns null when auto-update cancel is not supported. Otherwise it returns a single
            // option whose cancel handler notifies ScheduleUpdateStatusManager.
            if (EnvironmentManager.Instance.IsAutoUdpateCancelSupported)
            {
                scheduleUpdateOptions = new[] { SystemUpdateOptions.WithCancelScheduledDownloadAndInstallHandler(() =>
                    {
                        ScheduleUpdateStatusManager.Instance.OnDownloadAndInstallCancelled();
                    })};
            }

            return scheduleUpdateOptions;
        }

        /// <summary>
        /// Download and Install the updates via the downloadAndInstallByParamInfo
        /// </summary>
        public async Task DownloadAndInstallByParam(ExecuteType executeType, bool supportDefer, UpdateInformationResponse result, Action<SystemUpdateOptions>[] systemUpdateOptions = null, AutoUpdateRequest autoUpdateRequest = null)
        {
            // hasupdate turns true only when at least one package ID survives both filtering and
            // ordering and the download is started. In every other case the result is cached and
            // the stage returns to idle below.
            bool hasupdate = false;
            if (result.UpdateInfo != null && result.UpdateInfo.Length > 0)
            {
                ArrayList packageIds = new ArrayList();

                foreach (UpdateInformation updateInformation in result.UpdateInfo)
                {
                    // Windows Update mode takes every package, Local mode takes only packages
                    // matching autoUpdateRequest, and Auto mode defers to the schedule settings.
                    if (executeType == ExecuteType.WindowsUpdate)
                    {
                        packageIds.Add(updateInformation.PackageID);
                    }                     
                    else if (executeType == ExecuteType.Auto)
                    {
                        // The defaults Critical and ON are reset for each update and are
                        // overwritten only by items present in the schedule XML. If the scheduler
                        // is off or the file is missing, no package is added in Auto mode.
                        string packgetype = SchedulePackageType.Critical.ToString();
                        string auto = RecommendedSwitch.ON.ToString();
                        if (IsNeedSchedulerAndGetSchedulerInfo(ref packgetype, ref auto))
                        {
                            CheckPackageTypeListForAutoUpdate(packgetype, auto, packageIds, updateInformation);
                        }                        
                    }
                    else if (executeType == ExecuteType.Local)
                    {
                        if (updateInformation.IsRequestedPackage(autoUpdateRequest))
                        {
                            packageIds.Add(updateInformation.PackageID);
                        }
                    }
                }

                // When no ID was selected, the response is rewritten to the NoAvailableUpdate
                // status with no update list before it is cached below.
                if (packageIds.Count > 0)
                {
                    // Ordering can drop every ID. In that case the result keeps its original
                    // status and list, but the stage is still set to idle.
                    string[] downLoadPackageIDArr = OrderBeforeSchedulerDownloadAndInstall(packageIds, executeType);
                    if (downLoadPackageIDArr != null && downLoadPackageIDArr.Length > 0)
                    {
                        hasupdate = true;
                        logger.Info("start to download and install updates");
                        await DownloadAndInstallAction(downLoadPackageIDArr, supportDefer, executeType == ExecuteType.WindowsUpdate, systemUpdateOptions);
                    }
                }
                else
                {
                    result.Status = Convert.ToUInt32(ProgressThread.ResultStatus.NoAvailableUpdate).ToString();
                    result.UpdateInfo = null;
                }
            }
            if (!hasupdate)
            {
                // While the system is suspending, neither the cached result nor the task stage is
                // changed.
                if (!EnvironmentManager.Instance.IsSystemSuspend)
                {
                    CheckForUpdatesResult tmpInfo = new CheckForUpdatesResult();
                    tmpInfo.Status = result.Status;
                    tmpInfo.UpdateInfo = result.UpdateInfo;
                    UpateTaskListDataBase.Instance.SetCheckForUpdatesResult(tmpInfo);
                    UpateTaskListDataBase.Instance.SetUpdateTaskStage(UpdateTaskStage.idle);
                }
                else
                {
                    logger.Info("no need to change the status to idle because system is suspending");
                }
            }
            logger.Info("end to download and install updates");
        }

        /// <summary>
        /// Finds the first FIRMWARE package in the list and, when the list passes
        /// IsUpdateAvailable, saves dock manager data built from USBDevInfo to WMI. The available
        /// firmware version is pushed to the dock device and the WMI records in every case, even
        /// when it is empty.
        /// </summary>
        public void HandleDockWMI(UpdateInformationResponse availableUpdates, string DockId)
        {
            try
            {
                string dockpackageid = GetDockFirmwarePackageID(availableUpdates);
                string dock_version = GetDockFirmwarePackageVersion(availableUpdates);

                // IsUpdateAvailable inspects only the first entry, so firmware found later in the
                // list is saved only if the first entry has a package ID and a severity.
                if (!IsUpdateAvailable(availableUpdates))
                {
                    logger.Info("No updates available for Dock.");
                }
                else
                {
                    logger.Info("dockpackageid=" + dockpackageid);
                    if (!string.IsNullOrEmpty(dockpackageid))
                    {
                        DockManager dockManager = new DockManager();
                        // The dock is identified by its serial number, or by its MAC address when
                        // no serial number is reported.
                        dockManager.DockId = !string.IsNullOrEmpty(USBDevInfo.Instance.SerialNumber) ? USBDevInfo.Instance.SerialNumber : USBDevInfo.Instance.MACAddress;
                        dockManager.MachineType = USBDevInfo.Instance.MachineType;
                        dockManager.MACAddress = USBDevInfo.Instance.MACAddress;
                        dockManager.SerialNumber = USBDevInfo.Instance.SerialNumber;
                        dockManager.OldVersion = USBDevInfo.Instance.FWVersion;
                        dockManager.NewVersion = dock_version;
                        dockManager.ErrorCode = string.Empty;
                        dockManager.FWUpdateDate = string.Empty;
                        dockManager.UpdateStatus = string.Empty;

                        DockPackgeInfo dockPackage = new DockPackgeInfo();
                        dockPackage.dockManager = dockManager;
                        dockPackage.packageID = dockpackageid;

                        DockManagerWMIHelper.Instance.InitializeData(dockPackage);
                        DockManagerWMIHelper.Instance.Save();
                    }
                }

                var _instance = DockDevice.GetInstance();
                if (_instance != null)
                {
                    _instance.AvailableFWVersion = dock_version;
                }

                DockWMIManager.Instance.UpdateDockDeviceWMIInfoByDockId(DockId, dock_version);
                // The flag argument is true exactly when no firmware version was found.
                DockWMIManager.Instance.UpdateDockInfoWMIInfoByDockId(DockId, null, string.IsNullOrEmpty(dock_version) ? true : false, dock_version);
            }
            catch (Exception ex)
            {
                logger.Info("HandleDockWMI exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Needs a non-empty list whose first entry has both a package ID and a severity. A null
        /// response or a null list yields false through the null-conditional chain.
        /// </summary>
        private static bool IsUpdateAvailable(UpdateInformationResponse availableUpdates)
        {
            return availableUpdates?.UpdateInfo?.Count() > 0 &&
                      !string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageID) &&
                      !string.IsNullOrEmpty(availableUpdates?.UpdateInfo?[0]?.PackageSeverity);
        }

        /// <summary>
        /// Returns the ID of the first FIRMWARE entry, or an empty string when there is none.
        /// </summary>
        private static string GetDockFirmwarePackageID(UpdateInformationResponse availableUpdates)
        {
            string dockpackageid = string.Empty;
            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation updateInformation in availableUpdates.UpdateInfo)
                {
                    if (updateInformation.PackageType == Tvt.XmlPackageProcessor.PackageType.FIRMWARE.ToString())
                    {
                        dockpackageid = updateInformation.PackageID;
                        break;
                    }
                }
            }
            return dockpackageid;
        }

        /// <summary>
        /// Uses the same first-FIRMWARE rule as GetDockFirmwarePackageID, so the ID and the version
        /// come from the same entry.
        /// </summary>
        private static string GetDockFirmwarePackageVersion(UpdateInformationResponse availableUpdates)
        {
            string dock_version = string.Empty;
            if (availableUpdates != null && availableUpdates.UpdateInfo != null)
            {
                foreach (Evritra.Modern.Contracts.SystemOptimization.SystemUpdate.UpdateInformation updateInformation in availableUpdates.UpdateInfo)
                {
                    if (updateInformation.PackageType == Tvt.XmlPackageProcessor.PackageType.FIRMWARE.ToString())
                    {
                        dock_version = updateInformation.PackageVersion;
                        break;
                    }
                }
            }
            return dock_version;
        }

        //juduge if need to filter package according packageType = critical and RecommendedAutoUpdates=on
        public bool IsNeedSchedulerAndGetSchedulerInfo(ref string packagetype, ref string RecommendedAutoUpdates)
        {
            // Returns false when the schedule file is missing or unreadable. In those cases the
            // ref arguments keep the caller's values, because they are assigned only for items
            // that are present.
            bool isNeedScheduler = false;
            try
            {
                if (File.Exists(_UpdateScheduleXmlPath))
                {
                    XElement xmldoc = XElement.Load(_UpdateScheduleXmlPath);
                    string setting = xmldoc.ToString();
                    string schedulerAbility = ScheduleSwitch.ON.ToString();
                    var schedule = Serializer.Deserialize<SetScheduleRequest>(setting);
                    foreach (var requestData in schedule.ScheduleleItem)
                    {
                        switch (requestData.name)
                        {
                            case "PackageType":
                                packagetype = requestData.value;
                                break;
                            case "SchedulerAbility":
                                schedulerAbility = requestData.value;
                                break;
                            case "RecommendedAutoUpdates":
                                RecommendedAutoUpdates = requestData.value;
                                break;
                            default:
                                break;
                        }
                    }

                    // The stored value is upper-cased before the comparison, so "on" or "On" also
                    // enable the scheduler.
                    isNeedScheduler = schedulerAbility.ToString().ToUpper() == ScheduleSwitch.ON.ToString() ? true : false;
                }
            }
            catch (Exception ex)
            {
                logger.Info("IsNeedSchedulerAndGetSchedulerInfo exception: " + ex.ToString());
            }

            return isNeedScheduler;
        }

        //when no need restart packages updated, need to remove it for next schedule time
        public void RemoveInstalledLastTimePackage(UpdateInformationResponse result, Dictionary<string, DetailedUpdateHistory> history)
        {
            // Iterates the original array and removes entries from a separate list copy, so
            // removal does not disturb the loop.
            if (result != null && result.UpdateInfo != null)
            {
                List<UpdateInformation> list = result.UpdateInfo.ToList();
                foreach (UpdateInformation ui in result.UpdateInfo)
                {
                    //Only remove no reboot or optional reboot packages
                    if (ui.PackageRebootType.Equals(Tvt.XmlPackageProcessor.RebootType.FORCE.ToString()) || ui.PackageRebootType.Equals(Tvt.XmlPackageProcessor.RebootType.REQUIRE.ToString()))
                    {
                        continue;
                    }

                    if (history.ContainsKey(ui.PackageID))
                    {
                        DetailedUpdateHistory data = history[ui.PackageID];
                        // A package is dropped only when four conditions hold. Its history status
                        // is INSTALLED or NOACTION, its CRC matches the history CRC, and it was
                        // installed no more than 30 whole days ago. For example, an install 10
                        // days old is removed, while one 31 days old is kept.
                        if (data.Status.Equals(UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.INSTALLED)) || data.Status.Equals(UpdateHistoryRecorder.ParseStatus(Tvsu.Beans.UpdateStatus.NOACTION)))
                        {
                            if (string.IsNullOrEmpty(ui.Crc))
                            {
                                // A missing CRC is computed as a SHA-256 hash of the package
                                // descriptor. The value is written back onto the update entry, so
                                // it persists beyond this call.
                                ui.Crc = CrcGenerator.GetSHA256Hash(ui.PackageDescPath);
                            }
                            if (data.Crc.Equals(ui.Crc))
                            {
                                // InstallDate is interpreted as ticks. TimeSpan.Days truncates, so
                                // an install 30 days and 23 hours old still counts as within 30
                                // days.
                                DateTime installDate = new DateTime(data.InstallDate);
                                if ((DateTime.Now - installDate).Days <= 30)
                                {
                                    NewMetricCollection.Exception(new MetricEventFactory.NotMatchWithLastTimeExceptionTaskParams()
                                    {
                                        ExceptionType = "ScheduledIgnore",
                                        PackageID = data.Id,
                                        PreviousVersion = data.Version
                                    }, MetricEventFactory.LaunchMode);
                                    logger.Logger.Log(Tvt.Util.Log.Level.Info, ui.PackageID + " is removed from avaiable update list because it's installed last time.");
                                    list.Remove(ui);
                                }
                            }
                        }
                    }
                }
                // Replaces the response's list with the filtered copy. The entries that remain are
                // the same objects, including any CRC computed above.
                result.UpdateInfo = list.ToArray();
            }
        }
    }
}
