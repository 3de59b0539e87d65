/*
 * Drives the download-and-install step of the update agent and the dialogs that gate it.
 * DownloadAndInstallAction splits the requested IDs into normal and reboot-requiring lists and
 * installs the normal ones first. It installs the rest only after the user accepts a prompt from
 * ShowPopup; on a refusal it drops those IDs from the task list and, when deferring is supported,
 * schedules a defer task. On battery power, packages marked RebootDelayed and their child updates
 * are recorded as canceled instead of installed. The dialogs run SUMessageBox.exe when it passes a
 * trust check, and otherwise fall back to a WinForms box under impersonation. OnUserLoginEvent
 * decides at logon whether to run a missed weekly schedule, check the task list, or only restore
 * pending once-tasks when offline, then unloads the add-in after a delay.
 */
using ConfigScheduledTask;
using Common.tvt_util;
using Evritra.CertificateValidation;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using GarneVel.SystemUpdateAddin.Config;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using ScheduleUpdateXML = GarneVel.SystemUpdateAddin.ScheduleUpdate.ScheduleUpdateXML;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.Impersonate;
using Evritra.VantageService.Utilities.LogUtil;
using Newtonsoft.Json;
using SUMessageBox;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tvsu.Beans;
using Tvsu.Engine;
using Tvsu.Environment;
using Tvsu.Logic;
using Tvsu.UpdateHistory;
using Tvsu.Util;
using Tvt.DataTypes;
using Tvt.XmlPackageProcessor;

namespace GarneVel.SystemUpdateAddin
{
    public partial class SystemUpdateAgent
    {
        /// <summary>
        /// Adds item.PackageID to list when the auto-update filter lets it through. Each call adds
        /// at most one entry and never removes any.
        /// </summary>
        private static void CheckPackageTypeListForAutoUpdate(string packagetype, string RecommendedAutoUpdates, ArrayList list, UpdateInformation item)
        {
            /// We need to install all updates
            /// regardless updates are critical or not
            if (!((EnvironmentManager.Instance.AutoPackageTypeFilterValue == null) && (EnvironmentManager.Instance.PackageTypeFilterEnabled == false) || 
                EnvironmentManager.Instance.AutoPackageTypeFilterValue == false))
            {
                list.Add(item.PackageID);
                return;
            }

            ///If it's critical update, or recommended when schedulePackageType is "CriticalAndRecommended"
            if ((item.PackageSeverity == SeverityType.Critical.ToString()) ||
                (item.PackageSeverity == SeverityType.Recommended.ToString() 
                && packagetype == ScheduleUpdateXML.SchedulePackageType.CriticalAndRecommended.ToString()))
            {
                list.Add(item.PackageID);
            }
            else if (Tvsu.Engine.UpateTaskListDataBase.Instance.IsFirstTimeScheduler() == false)
            {
               /// Secondary: if RecommendedAutoUpdates is on, recommended can also install
               if ((RecommendedAutoUpdates.ToString().ToUpper() == ScheduleUpdateXML.RecommendedSwitch.ON.ToString()) &&
                   (item.PackageType != null))
               {
                    // Both PackageType and PackageSeverity must be Recommended. The switch text is
                    // upper-cased before the comparison, so "on" also matches ON, while the type
                    // and severity comparisons are case-sensitive.
                    if ((item.PackageType == PackageType.Recommended.ToString()))
                    {
                        if (item.PackageSeverity == SeverityType.Recommended.ToString())
                        {
                            list.Add(item.PackageID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Installs updatelist in two passes. IDs that SeparateListByRebootType puts in the normal
        /// list go first without a prompt, and every remaining ID is installed only after the user
        /// accepts a reboot prompt. supportDefer adds the defer choice and lets a refusal schedule
        /// a deferred run. Exceptions are logged and swallowed.
        /// </summary>
        public async Task DownloadAndInstallAction(string[] updatelist, bool supportDefer = false, bool forDockFirmware = false, Action<SystemUpdateOptions>[] systemUpdateOptions = null)
        {
            try
            {
                logger.Info($"Starting DownloadAndInstallAction supportDefer: {supportDefer}");
                // Only CancelScheduledDownloadAndInstallHandler is read from these options here,
                // and only when the user refuses.
                SystemUpdateOptions options = SystemUpdateOptions.ConfigOptionsOrDefault(systemUpdateOptions);
                bool hasForceReboot = false;
                bool hasRestartUpdate = false;
                bool hasRebootDelayed = false;
                string[] normalupdatelist = null;
                string[] forcedupdatelist = null;

                //sort original update list into normal list and forcested list
                Dictionary<string, Update> AvailableupdateList = SeparateListByRebootType(updatelist, ref normalupdatelist, ref hasRebootDelayed, ref hasForceReboot, ref hasRestartUpdate);
                // Stays Stopped when there is no normal list, so the cancel check below lets the
                // forced updates proceed.
                ProgressThread.ThreadStatus status = ProgressThread.ThreadStatus.Stopped;

                if (normalupdatelist != null && normalupdatelist.Length != 0)
                {
                    //Start downloading and installing update
                    logger.Info("Start to download and install normal updates");
                    status = await DownloadAndInstallUpdatesByList(normalupdatelist);
                }

                // If the user cancelled the normal install, the method returns at once, and no
                // prompt or forced install follows.
                bool isCancelled = (status == ProgressThread.ThreadStatus.Cancelled ? true : false);
                if (isCancelled)
                {
                    return;
                }

                // Every requested ID that is not in the normal list becomes a forced update, in
                // the original order. For example, updatelist {A,B,C} with normal {B} gives forced
                // {A,C}.
                var forcedupdatelistAsList = new List<string>();
                foreach (var updtId in updatelist)
                {
                    if (!normalupdatelist.Contains(updtId))
                    {
                        forcedupdatelistAsList.Add(updtId);
                    }
                }
                forcedupdatelist = forcedupdatelistAsList.ToArray();

                // The reboot-delayed prompt is used only if some package is RebootDelayed and
                // IsVantageSupportRebootDelayed reports support. Otherwise all forced IDs go
                // through the ordinary reboot prompt in the else branch.
                if (hasRebootDelayed && IsVantageSupportRebootDelayed())
                {
                    if (IsContinueAfterPopNotifyRebootDelayedMessageBox(forcedupdatelist, AvailableupdateList, supportDefer, Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskAppName()))
                    {
                        // Cleanup Defer
                        if (supportDefer)
                        {
                            // Accepting clears the pending defer state and also sends the
                            // DELETEDEFER command to ConfigScheduleTaskSubscription.
                            _DeferUpdatesAgent?.Clear();
                            ConfigScheduleTaskSubscription.Execute(new[] { "DELETEDEFER" });
                        }

                        // On battery, RebootDelayed packages are dropped here and recorded as
                        // canceled, so the list can end up empty and skip the install.
                        forcedupdatelist = FilterRebootDelayedPackageIfNoACadapter(forcedupdatelist, AvailableupdateList);
                        // When GetIsLaunchVantage is set, the host app is opened on its status
                        // view before the forced install starts. This URI is only used for the
                        // CURRENT_UAP_NAME case, because LaunchVantageWithParameter substitutes
                        // its own strings for the other app names.
                        if (Tvsu.Engine.UpateTaskListDataBase.Instance.GetIsLaunchVantage())
                        {
                            LaunchVantageWithParameter(@"evritra-companion:PARAM?featureId=E40B12CE-C5DD-4571-BBC6-7EA5879A8472&action=showstatus");
                        }

                        if (forcedupdatelist != null && forcedupdatelist.Length != 0)
                        {
                            await DownloadAndInstallUpdatesByList(forcedupdatelist);
                        }
                    }
                    else//cancel reboot, re-defer the task and cancel the reboot delayed packages
                    {
                        // On a refusal, a new defer task is scheduled when deferring is supported,
                        // and the caller's cancel handler runs if one was given. The forced IDs
                        // are then removed from the update task list before CheckAndNotify.
                        logger.Info("User cancelled installation");
                        if (supportDefer)
                        {
                            CreateDeferTask();
                        }

                        if (options.CancelScheduledDownloadAndInstallHandler != null)
                        {
                            options.CancelScheduledDownloadAndInstallHandler();
                        }

                        Tvsu.Engine.UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(forcedupdatelist);
                        Tvsu.Engine.UpateTaskListDataBase.Instance.CheckAndNotify();
                    }
                }
                else if (forcedupdatelist != null && forcedupdatelist.Length != 0)
                {
                    logger.Info("Start to download and install force reboot or force shutdown updates");
                    // hasRestartUpdate is passed to GetUpdateRebootMessage to build the prompt
                    // text. Unlike the reboot-delayed branch, acceptance here only clears the
                    // defer agent and applies no AC filter.
                    if (IsContinueAfterPopNotifyMessageBox(hasRestartUpdate, forcedupdatelist, AvailableupdateList, supportDefer, Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskAppName()))
                    {
                        //Cleanup Defer
                        if (supportDefer)
                        {
                            _DeferUpdatesAgent?.Clear();
                        }

                        //Start downloading and installing update
                        await DownloadAndInstallUpdatesByList(forcedupdatelist);
                    }
                    else//re-defer the task
                    {
                        // A refusal is handled the same way as in the reboot-delayed branch.
                        logger.Info("User cancelled installation");
                        if (supportDefer)
                        {
                            CreateDeferTask();
                        }

                        if (options.CancelScheduledDownloadAndInstallHandler != null)
                        {
                            options.CancelScheduledDownloadAndInstallHandler();
                        }

                        Tvsu.Engine.UpateTaskListDataBase.Instance.UpdateUpdateTaskListByRemovelist(forcedupdatelist);
                        Tvsu.Engine.UpateTaskListDataBase.Instance.CheckAndNotify();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the whole action and is logged only at Info level.
                logger.Info("DownloadAndInstallAction exception: " + e.Message.ToString());
            }

            // Marks the agent idle after a caught exception as well as after normal completion.
            IsCheckingOrInstalling = false;
        }

        /// <summary>
        /// Schedules the next deferred run DeferTime minutes from now, or 60 minutes when there is
        /// no defer agent, and decrements the defer counter. For example, a DeferTime of 30 gives
        /// now plus 30 minutes, formatted with the sortable "s" pattern yyyy-MM-ddTHH:mm:ss.
        /// </summary>
        private void CreateDeferTask()
        {
            uint deferDefaultTime = _DeferUpdatesAgent?.DeferTime ?? 60;
            DateTime nextSuggestTime = DateTime.Now.AddMinutes(deferDefaultTime);

            _DeferUpdatesAgent?.CreateTaskScheduler(nextSuggestTime.ToString("s"));
            _DeferUpdatesAgent?.DecrementDeferCounter();
        }

        /// <summary>
        /// Returns forcedupdatelist as a new array, unchanged when the power line is Online.
        /// Otherwise, including the Unknown state, every RebootDelayed package and its child
        /// updates are removed and recorded as canceled, and the remaining IDs keep their order.
        /// </summary>
        private string[] FilterRebootDelayedPackageIfNoACadapter(string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            List<string> installList = forcedupdatelist.ToList();

            if (SystemInformation.PowerStatus.PowerLineStatus != PowerLineStatus.Online)
            {
                List<string> ignoreList = new List<string>();
                List<string> haveToInstallList = new List<string>();

                foreach (string item in forcedupdatelist)
                {
                    Update update = availableupdateList[item];
                    if (update != null)
                    {
                        if (update.Package.Reboot.Type == RebootType.RebootDelayed)
                        {
                            ProcessACNotPluggedIgnoreUpdate(update, ignoreList, forcedupdatelist, availableupdateList);
                        }
                    }
                }

                // The second pass keeps the original order. For example, forced {A,B,C}, where B
                // is RebootDelayed and A is one of B's child updates, gives {C}.
                foreach (var item in forcedupdatelist)
                {
                    if (!ignoreList.Contains(item))
                    {
                        haveToInstallList.Add(item);
                    }
                }

                installList = haveToInstallList;
            }

            return installList.ToArray();
        }

        /// <summary>
        /// Cancels updt and, recursively, every child update from its detector. For each one, the
        /// ID goes into ignoreList, the history gets a "Canceled" entry, DataBase stores the
        /// install date and status, and the task list entry becomes canceled. Children are
        /// processed before their parent is marked.
        /// </summary>
        private void ProcessACNotPluggedIgnoreUpdate(Update updt, List<string> ignoreList, string[] forcedupdatelist, Dictionary<string, Update> availableupdateList)
        {
            logger.Info("Ignore to install reboot delayed package due to AC adapter not plugged in:" + updt.Id);
            ignoreList.Add(updt.Id);

            // A failure while walking the children is logged and swallowed, and the parent is
            // still marked canceled below.
            updt.LoadUpdateDetector(false);
            try
            {
                if (updt.Detector != null && updt.Detector.ChildUpdates != null)
                {
                    foreach (Update childUpdate in updt.Detector.ChildUpdates)
                    {
                        ProcessACNotPluggedIgnoreUpdate(childUpdate, ignoreList, forcedupdatelist, availableupdateList);
                    }
                }
            }
            catch
            {
                logger.Info("got exception when load child updates of package " + updt.Id);
            }

            updt.Status = UpdateStatus.Canceled;
            // InstallDate holds the cancellation time as DateTime ticks, which are 100-nanosecond
            // units.
            updt.InstallDate = DateTime.Now.Ticks;
            UpdateHistoryManager manager = new UpdateHistoryManager();
            manager.SaveUpdateHistory(updt, "Canceled", "");
            DataBase.Instance.ChangeInstallDate(updt, false);
            DataBase.Instance.ChangeStatus(updt, UpdateStatus.Canceled);

            UpateTaskListDataBase.Instance.ChangeUpdateTaskStatus(updt.Id, UpdateTaskStatus.canceled, true);
            // When IsVantageLEInstalled is true, the whole history is exported to WMI after each
            // canceled update, so a parent with two children exports three times.
            if (Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled())
            {
                var manager1 = new UpdateHistoryManager();
                manager1.ExportUpdateHistoryToWmi();
            }
        }

        /// <summary>
        /// Reports whether the installed host app can handle RebootDelayed packages. An LE install
        /// always can; any other must be strictly newer than 4.15.0.0. When no version is found,
        /// the answer is IsBaiyingInstalled. Commas become dots, so "4,16,0,0" passes, while
        /// "4,15,0,0" compares equal and fails. Parse errors give false.
        /// </summary>
        private bool IsVantageSupportRebootDelayed()
        {
            bool isVantageSupportRebootDelated = false;
            string strVantageVersion = string.Empty;
            try
            {
                bool isVantageLE = false;
                strVantageVersion = GetCurrentVantageVersion(ref isVantageLE);
                if (!string.IsNullOrEmpty(strVantageVersion))
                {
                    Version vantageVersion = Version.Parse(strVantageVersion.Replace(",", "."));
                    if (isVantageLE)
                    {
                        isVantageSupportRebootDelated = true;
                    }
                    else if (vantageVersion.CompareTo(Version.Parse("4.15.0.0")) > 0)
                    {
                        isVantageSupportRebootDelated = true;
                    }
                }
                else if ((Tvt.Util.EnvironmentUtilities.IsBaiyingInstalled()))
                {
                    isVantageSupportRebootDelated = true;
                }
            }
            catch (Exception){ }

            logger.Info("Vantage " + (isVantageSupportRebootDelated ? "support" : "not support") + " reboot delayed packages");
            return isVantageSupportRebootDelated;
        }

        /// <summary>
        /// Opens the app named by CurrentAppName on its update status page. It impersonates the
        /// logged-on user when the wrapper provides the start and stop delegates. Exceptions are
        /// logged, and impersonation is stopped afterwards either way.
        /// </summary>
        private uint LaunchVantageWithParameter(string param)
        {
            logger.Info($"Called LaunchVantageWithParameter, parameter:{param}");

            uint processId = 0;

            if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StartImpersonateLoggedOnUserFunc();
            }

            try
            {
                string currentAppname = Tvsu.Engine.UpateTaskListDataBase.Instance.CurrentAppName;
                switch (currentAppname)
                {
                    case CURRENT_UAP_NAME:
                        {
                            PackageLocator locator = new PackageLocator();
                            // The release family name is tried first, and the beta only when the
                            // release is absent; param is passed through unchanged.
                            if (locator.IsUWPInstalled(UAP_FAMILYNAME))
                            {
                                LaunchVantage(UAP_FAMILYNAME, param);
                            }
                            else if (locator.IsUWPInstalled(UAP_FAMILYNAME_BETA))
                            {
                                LaunchVantage(UAP_FAMILYNAME_BETA, param);
                            }
                        }
                        break;
                    case CURRENT_LE_UAP_NAME:
                        {
                            // This case ignores param and always launches with its own fixed
                            // protocol string.
                            logger.Info($"{UAP_VANTAGE_LE_FAMILYNAME} is installed, trying to launch with protocol evritra-vantage3:system-updates?showstatus");
                            PackageLocator locator = new PackageLocator();
                            if (locator.IsUWPInstalled(UAP_VANTAGE_LE_FAMILYNAME))
                            {
                                LaunchVantage(UAP_VANTAGE_LE_FAMILYNAME, "evritra-vantage3:system-updates?showstatus");
                            }
                        }
                        break;
                    case CURRENT_BAIYING_APP_NAME:
                        {
                            logger.Info($"Baiying is installed, trying to launch with protocol evritra-baiying:system-updates");
                            // explorer.exe from the Windows folder opens the protocol string, but
                            // only after ProcessLauncher.ValidateExecutable accepts it; otherwise
                            // only a warning is logged.
                            string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                            string expPath = Path.Combine(windowsPath, "explorer.exe");
                            if (ProcessLauncher.ValidateExecutable(expPath))
                            {
                                InteropsHelper.CreateProcess(expPath, windowsPath, "evritra-baiying:system-updates");
                            }
                            else
                            {
                                logger.Warning($"Validate Signature failed for: {expPath}");
                            }
                        }
                        break;
                    default:
                        //UAP is not what we need to launch
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Info($"Exception while trying to launch Vantage Application {e.Message}");
            }

            if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
            {
                DllImportWrapper.StopImpersonateLoggedOnUserFunc();
            }
            return processId;
        }

        /// <summary>
        /// Activates "{familyName}!App" with param as arguments, with no error UI and no splash
        /// screen, if that package family is installed. The pid it receives is not passed back to
        /// the caller.
        /// </summary>
        private void LaunchVantage(string familyName, string param)
        {
            uint pid = 0;
            PackageLocator locator = new PackageLocator();
            if (locator.IsUWPInstalled(familyName))
            {
                logger.Info($"{familyName} is installed, trying to launch with appUserModelId: {familyName}!App {param}");
                ApplicationActivationHelper.ActivateApplication($@"{familyName}!App", param, ActivateOptions.NoErrorUI | ActivateOptions.NoSplashScreen, ref pid);
            }
        }

        /// <summary>
        /// Asks whether to reboot now, using a message built from timeOut, and reports the answer
        /// to MetricCollectionSub. Title choice, trust check and fallback follow the same steps as
        /// ShowPopup, but here an abnormal dialog exit returns false instead of ending the process.
        /// </summary>
        public bool IsContinueToRebootSystem(int timeOut, string appName = null)
        {
            bool result = false;
            string msg = NotificationManager.GetForceRebootMessage(timeOut);
            string curAppName = appName != null ? appName : UpateTaskListDataBase.Instance.CurrentAppName;
            // Any casing of "baiying" maps to CURRENT_BAIYING_APP_NAME.
            if (curAppName.ToLower().Equals("Baiying".ToLower()))
            {
                curAppName = CURRENT_BAIYING_APP_NAME;
            }
            string version = string.Empty;
            try
            {
                if (appName == null)
                {
                    bool isVantageLE = false;
                    version = GetCurrentVantageVersion(ref isVantageLE);
                    if (!string.IsNullOrEmpty(version))
                    {
                        Version vantageVersion = Version.Parse(version.Replace(",", "."));
                        if (!isVantageLE && vantageVersion.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
                            curAppName = OLD_UAP_NAME;
                        }
                    }
                }
            }
            catch (Exception) { }

            // The dialog executable is expected beside this assembly, and it is run only if
            // FileValidator returns TrustStatus.OK.
            string sumsgboxFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\SUMessageBox.exe";
            if (FileValidator.GetTrustStatus(sumsgboxFilePath) == TrustStatus.OK)
            {
                using (var processLauncher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    SUMessageBoxRequest sUMessageBoxRequest = new SUMessageBoxRequest()
                    {
                        Title = curAppName,
                        Message = msg,
                        PrimaryButton = NotificationManager.GetStringFromNLSRepository("YES_TEXT"),
                        SecondaryButton = NotificationManager.GetStringFromNLSRepository("NO_TEXT"),
                        IsCloseBtnVisible = false
                    };
                    string arguments = CovertJsonToAgrumentString(JsonConvert.SerializeObject(sUMessageBoxRequest.ToJson()));
                    var messageBoxProcess = processLauncher.LaunchUserProcess(sumsgboxFilePath, arguments,null, true, false);
                    var messageBoxWinPtr = messageBoxProcess.Handle;
                    // Blocks in WaitForExit until the dialog process ends, so the caller waits for
                    // the user's answer.
                    messageBoxProcess.WaitForExit();
                    int messageBoxExitCode = messageBoxProcess.ExitCode;
                    // Exit code -4 is the accepting answer. -3 and -5 are normal exits that mean
                    // no, and any other code is logged and also gives false.
                    if (messageBoxExitCode != -4
                        && messageBoxExitCode != -5
                        && messageBoxExitCode != -3)
                    {
                        logger.Info("Reboot Dialog Exit abnormal with ExitCode: " + messageBoxExitCode.ToString());
                        result = false;
                    }
                    else
                    {
                        if (messageBoxExitCode == -4)
                        {
                            result = true;
                        }
                    }
                }
            }
            else
            {
                Logger.Error("Certificate validation failed - " + sumsgboxFilePath);
#pragma warning disable CS0618
                // Used when the trust check fails: a WinForms Yes/No box on the default desktop,
                // shown while impersonating; Yes or OK counts as consent.
                using (new ImpersonateHelper())
#pragma warning restore CS0618
                {
                    DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(msg, curAppName, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    {
                        if (DialogResult.OK == dialogResult || DialogResult.Yes == dialogResult)
                        {
                            result = true;
                        }
                    }

                }
            }

            MetricCollectionSub.ClickRebootDialog(result);
            return result;
        }

        /// <summary>
        /// Collapses a doubled escape in the serialized text: the three characters backslash,
        /// backslash, n become backslash, n, and the same happens for r. For example, a\\nb becomes
        /// a\nb.
        /// </summary>
        private static string CovertJsonToAgrumentString(string json)
        {
            //convert \\n to \n
            json = json.Replace("\\\\n", "\\n");
            json = json.Replace("\\\\r", "\\r");
            return json;
        }

        /// <summary>
        /// Builds the reboot prompt text from the updates and the defer time, limit and counter,
        /// then returns ShowPopup's answer. Each defer value is null when there is no defer agent.
        /// </summary>
        public bool IsContinueAfterPopNotifyMessageBox(bool hasRestartUpdate, string[] updatelist, Dictionary<string, Update> AvailableupdateList, bool supportDefer = false, string appName = null)
        {
            uint? deferCounter = _DeferUpdatesAgent?.GetDeferCounter();
            string rebootMsg = NotificationManager.GetUpdateRebootMessage(hasRestartUpdate, updatelist, AvailableupdateList, supportDefer, _DeferUpdatesAgent?.DeferTime, _DeferUpdatesAgent?.DeferLimit, deferCounter);
            return ShowPopup(supportDefer, rebootMsg, appName);
        }

        /// <summary>
        /// Without defer support the buttons are OKCancel. With it they are YesNo, or OK alone once
        /// GetDeferAttempt reports 0, leaving no way to decline. A missing defer agent gives a null
        /// attempt count and keeps YesNo.
        /// </summary>
        private MessageBoxButtons GetPopupButtonOption(bool supportDefer)
        {
            var btn = MessageBoxButtons.OKCancel;
            uint? deferAttempt = _DeferUpdatesAgent?.GetDeferAttempt();
            if (supportDefer)
            {
                //Check if counter is still available and valid
                //Also select button count depending on counter
                btn = MessageBoxButtons.YesNo;
                if (deferAttempt.HasValue && deferAttempt.Value <= 0)
                {
                    btn = MessageBoxButtons.OK;
                }
            }

            return btn;
        }

        /// <summary>
        /// Same as IsContinueAfterPopNotifyMessageBox, but with the message text for RebootDelayed
        /// packages.
        /// </summary>
        private bool IsContinueAfterPopNotifyRebootDelayedMessageBox(string[] forcedupdatelist, Dictionary<string, Update> AvailableupdateList, bool supportDefer = false, string appName = null)
        {
            uint? deferCounter = _DeferUpdatesAgent?.GetDeferCounter();
            string rebootMsg = NotificationManager.GetInstallRebootDelayedUpdateMessage(forcedupdatelist, AvailableupdateList, supportDefer, _DeferUpdatesAgent?.DeferTime, _DeferUpdatesAgent?.DeferLimit, deferCounter);
            return ShowPopup(supportDefer, rebootMsg, appName);
        }

        private bool ShowPopup(bool supportDefer, string message, string appName = null)
        {
            bool result = false;
            string curAppName = appName != null ? appName : UpateTaskListDataBase.Instance.CurrentAppName;
            if (curAppName.ToLower().Equals("Baiying".ToLower()))
            {
                curAppName = CURRENT_BAIYING_APP_NAME;
            }
            string version = string.Empty;
            try
            {
                if (appName == null)
                {
                    bool isVantageLE = false;
                    version = GetCurrentVantageVersion(ref isVantageLE);
                    if (!string.IsNullOrEmpty(version))
                    {
                        Version vantageVersion = Version.Parse(version.Replace(",", "."));
                        if (!isVantageLE && vantageVersion.CompareTo(Version.Parse("4.8.92.0")) < 0)
                        {
                            curAppName = OLD_UAP_NAME;
                        }
                    }
                }
            }
            catch (Exception) { }

            string sumsgboxFilePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + @"\SUMessageBox.exe";
            if (FileValidator.GetTrustStatus(sumsgboxFilePath) == TrustStatus.OK)
            {
                using (var processLauncher = new Evritra.VantageService.Utilities.ProcessUtil.ProcessLauncher())
                {
                    SUMessageBoxRequest sUMessageBoxRequest = new SUMessageBoxRequest();
                    sUMessageBoxRequest.Title = curAppName;
                    sUMessageBoxRequest.Message = message;

                    var popupBtnOpt = GetPopupButtonOption(supportDefer);
                    switch (popupBtnOpt)
                    {
                        // OK-only and YesNo hide the close button, so the dialog is answered only
                        // through its buttons; the OKCancel case does not set IsCloseBtnVisible.
                        case MessageBoxButtons.OK:
                            sUMessageBoxRequest.PrimaryButton = NotificationManager.GetStringFromNLSRepository("OK_TEXT");
                            sUMessageBoxRequest.IsCloseBtnVisible = false;
                            break;
                        case MessageBoxButtons.OKCancel:
                            sUMessageBoxRequest.PrimaryButton = NotificationManager.GetStringFromNLSRepository("OK_TEXT");
                            sUMessageBoxRequest.SecondaryButton = NotificationManager.GetStringFromNLSRepository("CANCEL_TEXT");
                            break;
                        case MessageBoxButtons.YesNo:
                            sUMessageBoxRequest.PrimaryButton = NotificationManager.GetStringFromNLSRepository("YES_TEXT");
                            sUMessageBoxRequest.SecondaryButton = NotificationManager.GetStringFromNLSRepository("NO_TEXT");
                            sUMessageBoxRequest.IsCloseBtnVisible = false;
                            break;
                        default:
                            sUMessageBoxRequest.PrimaryButton = NotificationManager.GetStringFromNLSRepository("YES_TEXT");
                            sUMessageBoxRequest.SecondaryButton = NotificationManager.GetStringFromNLSRepository("NO_TEXT");
                            sUMessageBoxRequest.IsCloseBtnVisible = false;
                            break;
                    }

                    string arguments = CovertJsonToAgrumentString(JsonConvert.SerializeObject(sUMessageBoxRequest.ToJson()));
                    var messageBoxProcess = processLauncher.LaunchUserProcess(sumsgboxFilePath, arguments, null, true, false);
                    var messageBoxWinPtr = messageBoxProcess.Handle;
                    
                    messageBoxProcess.WaitForExit();
                    int messageBoxExitCode = messageBoxProcess.ExitCode;
                    // Unlike IsContinueToRebootSystem, an exit code other than -3, -4 or -5 ends
                    // the whole process with Environment.Exit(1) rather than returning.
                    if (messageBoxExitCode != -4
                        && messageBoxExitCode != -5
                        && messageBoxExitCode != -3)
                    {
                        logger.Info("Popup Dialog Exit abnormal with ExitCode: " + messageBoxExitCode.ToString());
                        Environment.Exit(1);
                    }
                    else 
                    {
                        if (messageBoxExitCode == -4)
                        {
                            result = true;
                        }
                    }
                }
            }
            else
            {
                Logger.Error("Certificate validation failed - " + sumsgboxFilePath);
#pragma warning disable CS0618
                using (new ImpersonateHelper())
#pragma warning restore CS0618
                {
                    // The fallback box uses the same button choice, and Yes or OK counts as
                    // accepting, so with OK-only the only button accepts.
                    MessageBoxButtons popupBtnOpt = GetPopupButtonOption(supportDefer);
                    DialogResult dialogResult = System.Windows.Forms.MessageBox.Show(message, curAppName, popupBtnOpt, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    result = (DialogResult.OK == dialogResult || DialogResult.Yes == dialogResult);

                }
            }
            return result;
        }

        /// <summary>
        /// Runs at user logon and exits early when no host app is installed and the machine is not
        /// under LDM control, or when another instance is running. Every path except the early
        /// returns waits before releasing the keep-alive and unloading.
        /// </summary>
        public async Task OnUserLoginEvent()
        {
            try
            {
                if (!Tvt.Util.EnvironmentUtilities.IsVantageInstalled() &&
                   !Tvt.Util.EnvironmentUtilities.IsVantageLEInstalled() && 
                   !Tvt.Util.EnvironmentUtilities.IsBaiyingInstalled() &&
                   !EnvironmentManager.Instance.IsControlledByLDM())
                {
                    logger.Info("OnRegistryChangeEvent Vantage not installed!");
                    // Unloads immediately, without the five-minute wait used at the end.
                    Set_IsInstancesRunning(false);
                    UnloadAddin(false);
                    return;
                }

                // Returns without touching the running flag or unloading, leaving both to the
                // instance that is already running.
                if (Get_IsInstancesRunning())
                {
                    logger.Info("userloginaction instances is running!");
                    return;
                }

                if (!IsNetworkAvailable())
                {
                    logger.Info("OnUserLoginEvent internet is not connected start!");
                    // The keep-alive is requested before the detect-install call and cancelled
                    // just before unloading, so the add-in stays loaded while this offline work
                    // runs.
                    AddinEnvironment.RequestKeepAlive();

                    Tvsu.Engine.UpateTaskListDataBase.Instance.BeginToDetectInstall(SystemUpdate_DetectInstallCallBack);
                    string stageStatus = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskStage();
                    logger.Info("OnUserLoginEvent get update task stage :" + stageStatus);
                    // Only these three stages recreate the pending once-task; any other stage just
                    // unloads.
                    if ((Tvsu.Engine.UpdateTaskStage.CreateRestartUpdateOnceScheduleTask.ToString() == stageStatus) ||
                        (Tvsu.Engine.UpdateTaskStage.CreatePreOSUpdateOnceScheduleTask.ToString() == stageStatus) ||
                        (Tvsu.Engine.UpdateTaskStage.CreateMeUpdateOnceSchduleTask.ToString() == stageStatus))
                    {
                        logger.Info("OnUserLoginEvent Create PendingUpdateOnceScheduleTask!");
                        CreatePendingUpdateOnceScheduleTask();
                    }

                    logger.Info("OnUserLoginEvent internet is not connected end!");

                    Set_IsInstancesRunning(false);
                    CancelKeepAlive();
                    UnloadAddin(false);
                    return;
                }

                MetricEventFactory.LaunchMode = MetricEventFactory.Constants.Trigger.ScheduledTask.ToString();
                // The running flag is cleared before OnScheduleEvent and set only on the task-list
                // check path.
                if (IsNeedRunScheduleTask())
                {
                    logger.Info("There is possible schedule task missing, so try to run additional schedule task!");
                    Set_IsInstancesRunning(false);
                    await OnScheduleEvent(ConfigScheduleTaskSubscription.WeeklyTaskName);
                }
                else
                {
                    Set_IsInstancesRunning(true);
                    AddinEnvironment.RequestKeepAlive();
                    await CheckUpdateTasklist(null);
                }
            }
            catch (Exception e)
            {
                logger.Info("userloginaction Exception: " + e.ToString());
            }

            Set_IsInstancesRunning(false);
            logger.Info("OnUserLoginEvent wait 5 minutes to unload.");
            // 300000 ms is five minutes. The add-in stays alive that long after either online path
            // before the keep-alive is cancelled and it unloads.
            await Task.Delay(300000);
            CancelKeepAlive();
            UnloadAddin(false);
        }

        /// <summary>
        /// Detects a missed weekly run: returns true only when the scheduler's LastRunTime for the
        /// weekly task is later than the time stored in LastScheduleRunning. For example, a stored
        /// 09:00 and a scheduler time of 10:00 on the same day give true. A missing value, a parse
        /// failure or any other exception gives false.
        /// </summary>
        private bool IsNeedRunScheduleTask()
        {
            bool ret = false;
            try
            {
                string strLastRunning = Tvt.Util.RegistryUtilities.ReadSZ(Tvt.Util.RegistryUtilities.REGUTIL_KEYS.HKEY_LOCAL_MACHINE, @"SOFTWARE\WOW6432Node\Evritra\SystemUpdateAddin", "LastScheduleRunning");
                if (string.IsNullOrEmpty(strLastRunning))
                {
                    return ret;
                }
                DateTime lastRunning = DateTime.Parse(strLastRunning);

                if (ConfigScheduledTask.Tool_Schedule.IsExists(_ScheduleWeeklyTaskName, _ScheduleTaskPath))
                {
                    var taskCollection = ConfigScheduledTask.Tool_Schedule.GetAllTasks(_ScheduleTaskPath);
                    if (taskCollection != null)
                    {
                        // The task collection is indexed from 1, so i runs from 1 to Count
                        // inclusive.
                        for (int i = 1; i <= taskCollection.Count; i++)
                        {
                            var task = taskCollection[i];
                            if (task.Name.Equals(_ScheduleWeeklyTaskName))
                            {
                                DateTime lastRunTime = task.LastRunTime;
                                logger.Info("Found last record schedule run time is " + lastRunning.ToString("s") + ", last schedule run time is " + lastRunTime.ToString("s"));
                                if (lastRunTime > lastRunning)
                                {
                                    logger.Info("Last record schedule run time is early than last schedule run time. Possible missing schedule task.");
                                    ret = true;
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            return ret;
        }

        /// <summary>
        /// Sends an initial zero progress report that matches the stored stage.
        /// CreatePreOSUpdateOnceScheduleTask sends a download report, but only when no status
        /// response exists yet. CreateMeUpdateOnceSchduleTask sends an install report. Other stages
        /// send nothing.
        /// </summary>
        private void ReportProgressByStage()
        {
            string stageStatus = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateTaskStage();
            logger.Info("ReportProgressByStage get stage is " + stageStatus);
            if (Tvsu.Engine.UpdateTaskStage.CreatePreOSUpdateOnceScheduleTask.ToString() == stageStatus)//downloading
            {
                if (GetCurrentStatusResponse() == null)
                {
                    var downloadStatusResponse = new DownloadProgressResponse();
                    // TotalNumber is the number of entries from GetUpdateStatusList as text, such
                    // as "3", or null when the list is null.
                    downloadStatusResponse.TotalNumber = Tvsu.Engine.UpateTaskListDataBase.Instance.GetUpdateStatusList()?.Length.ToString();
                    SendSystemUpdateStatusResponse(PROGRESS_TYPE.DownloadProgress, "0", null, downloadStatusResponse, null);
                }
            }
            else if (Tvsu.Engine.UpdateTaskStage.CreateMeUpdateOnceSchduleTask.ToString() == stageStatus)//installing
            {
                var installStatusResponse = new InstallProgressResponse();
                SendSystemUpdateStatusResponse(PROGRESS_TYPE.InstallProgress, "0", null, null, installStatusResponse);
            }
        }
    }
}
