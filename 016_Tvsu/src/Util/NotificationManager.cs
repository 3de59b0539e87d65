/*
 * Builds the update and reboot prompts shown to the user, and queues a post-install notification.
 * Each message builder first sets hard-coded English text. It then calls GetStringRepository,
 * which reads the logged-on user's preferred language, maps it to a folder code with
 * GetLocaleFromCultureInfo, and loads that locale's resource file, falling back to English. When a
 * repository loads, its strings replace the defaults. If none loads, or a lookup throws, the
 * English text from before that step is kept. Apart from the shared static logger, no state lives
 * between calls, so a new repository is loaded on each call.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Tvsu.Util.Log;


using system_System = global::System;


using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands;
using Evritra.VantageService.Utilities.Messaging;

using Common.tvt_util;

using Tvsu.Environment;
using Tvsu.Beans;

using Tvt.XmlPackageProcessor;
using Tvt.Nls;

namespace Tvsu.Util
{
    public class NotificationManager
    {
        /// <summary>
        /// One logger instance is shared by every static method here; failures are written at Info
        /// level instead of being rethrown.
        /// </summary>
        private static TvsuLogger logger = TvsuLogger.Instance;

        //<summary>
        // CompanionApp - E046963F.EvritraCompanion_k1h2ywk1493x8
        // LSUComponent - EvritraSystemUpdateAddin
        //</summary>
        private const string CompanionApp = "E046963F.EvritraCompanion_k1h2ywk1493x8";
        private const string LSUComponent = "EvritraSystemUpdateAddin";
        /// <summary>
        /// The same identifier is used as the queued message id and appears literally in both log
        /// lines below, so the three must change together.
        /// </summary>
        private const string AfterInstallUpdatesMessageId = "79F9CD0E-F140-4C1C-8B28-38C24A49C727";


        /// <summary>
        /// Show popup notification.
        /// </summary>
        public static void PopupToastMessageAfterInstall()
        {
            // The notification is queued only when no process named Evritra.Discovery is found and
            // Tools.IsVantage3Running reports false. If the process lookup throws, it counts as
            // not running.
            if (!IsProcessRunningByName("Evritra.Discovery") && !Tools.IsVantage3Running())
            {
                var payload = new MessageQueueRequest()
                {
                    Id = AfterInstallUpdatesMessageId,
                    FileLocation = string.Empty,
                    AssociatedApp = CompanionApp,
                    RequestingComponent = LSUComponent,
                    Resources = new Substitution[] { }
                };

                using (var tokenSource = new system_System.Threading.CancellationTokenSource())
                {
                    // QueueMessage receives only the message id, null and the associated app. Its
                    // boolean result only chooses which log line is written; no retry is made.
                    var ret = MessagingHelper.QueueMessage(AfterInstallUpdatesMessageId, null, CompanionApp);
                    if (ret)
                    {
                        logger.Info("Message 79F9CD0E-F140-4C1C-8B28-38C24A49C727 queued successfully");
                    }
                    else
                    {
                        logger.Info("Message 79F9CD0E-F140-4C1C-8B28-38C24A49C727 has not queued");
                    }
                }
            }
        }

        /// <summary>
        /// Returns the OK-style warning whenever the repository is null, even if supportDefer is
        /// true. Otherwise each of the five fragments comes from the repository or from its English
        /// literal. Example: supportDefer true, deferTime null, deferLimit 3,
        /// deferAttemptsRemaining 2 gives the defer-time sentence with 60, then "Your administrator
        /// only allows 3 deferral(s). You have 2 left. Are you ready to proceed?", joined by single
        /// spaces.
        /// </summary>
        public static string GetRebootWarningMessage(bool supportDefer, uint? deferTime, uint? deferLimit, uint? deferAttemptsRemaining)
        {
            StringRepository repo = GetStringRepository();
            string forceRebootWarningMessage = "WARNING: Pressing 'OK' will start the installation and might require restarting your system.";
            if (repo != null)
            {
                string defer_time_warning = null;
                if (!repo.TryGetString("reboot_warning_defer_time", out defer_time_warning))
                {
                    defer_time_warning = "WARNING: Pressing 'YES' will start the installation and might require restarting your system. Pressing 'NO' will defer the update for {0} minute(s).";
                }
                string defer_limit = null;
                if (!repo.TryGetString("reboot_warning_defer_limit", out defer_limit))
                {
                    defer_limit = "Your administrator only allows {0} deferral(s).";
                }
                string defer_attempts = null;
                if (!repo.TryGetString("reboot_warning_defer_attempts", out defer_attempts))
                {
                    defer_attempts = "You have {0} left.";
                }
                string defer_reach_limit = null;
                if (!repo.TryGetString("reboot_warning_defer_force_reboot", out defer_reach_limit))
                {
                    defer_reach_limit = "WARNING: Pressing 'OK' will start the installation and might require restarting your system.";
                }
                string defer_confirmation = null;
                if (!repo.TryGetString("reboot_warning_defer_confirmation", out defer_confirmation))
                {
                    defer_confirmation = "Are you ready to proceed?";
                }
                if (supportDefer)
                {
                    // A null deferTime is shown as 60 minutes. The localized template must hold
                    // its value at {0}.
                    forceRebootWarningMessage = string.Format(defer_time_warning, deferTime ?? 60u);
                    // If only one of deferLimit and deferAttemptsRemaining is given, the message
                    // is just the defer-time sentence, with no limit, count or confirmation.
                    if (deferLimit != null && deferAttemptsRemaining != null)
                    {
                        defer_limit = string.Format(defer_limit, deferLimit.Value);
                        defer_attempts = string.Format(defer_attempts, deferAttemptsRemaining.Value);
                        // With zero attempts left, the defer sentence is swapped for the
                        // force-reboot text and the confirmation is blanked. The limit and count
                        // sentences still follow, so the result ends with a trailing space.
                        if (deferAttemptsRemaining.Value == 0)
                        {
                            forceRebootWarningMessage = defer_reach_limit;
                            defer_confirmation = string.Empty;
                        }
                        forceRebootWarningMessage = forceRebootWarningMessage + " " + defer_limit + " " + defer_attempts + " " + defer_confirmation;
                    }
                }
            }
            return forceRebootWarningMessage;
        }


        /// <summary>
        /// Result is a header, then one bullet line for each listed update that needs a reboot,
        /// then the reboot warning. Localized strings replace the English header only when the
        /// repository loads and every key lookup succeeds.
        /// </summary>
        public static string GetUpdateRebootMessage(bool hasRestartUpdate, string[] updatelist, Dictionary<string, Update> AvailableupdateList, bool supportDefer, uint? deferTime, uint? deferLimit, uint? deferAttemptsRemaining)
        {
            // The character built from this number is put before each listed update title.
            int number = 0x2022;
            char confirmRebootMsgItemFirstChar = (char)number;
            string TempStr = string.Empty;
            TempStr = "Evritra recommends that you install these updates to optimize your computer. Please note, the following updates may require your system to reboot more than once. We recommend saving your work in preparation for system shutdown."
                 + "\n\n";
            
            string forceRebootWarningMessage = GetRebootWarningMessage(supportDefer, deferTime, deferLimit, deferAttemptsRemaining);
            try
            {
                StringRepository repo = GetStringRepository();
                if (repo != null)
                {
                    // Without deferral support, the localized "reboot_warning" replaces the
                    // computed warning. It is assigned before the header keys are read, so if
                    // S_REBOOT, S_SHUTDOWN or CRITICAL_MESSAGEBOX_CONTENT2 is missing, the
                    // localized warning stays but the header stays English.
                    forceRebootWarningMessage = supportDefer ? forceRebootWarningMessage : repo["reboot_warning"];
                    string rebootmsg = hasRestartUpdate ? repo["S_REBOOT"]
                        : repo["S_SHUTDOWN"];
                    // The content template takes the reboot or shutdown word at {0}, depending on
                    // hasRestartUpdate.
                    TempStr = string.Format(repo["CRITICAL_MESSAGEBOX_CONTENT2"], rebootmsg) 
                        + "\n\n";
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception GetUpdateRebootMessage:{0}", e.ToString()));
            }
            // A null updatelist gives a message with no bullet lines. Ids not found in
            // AvailableupdateList are skipped.
            if (updatelist != null)
            {
                foreach (string updateguid in updatelist)
                {
                    if (AvailableupdateList.ContainsKey(updateguid))
                    {
                        // If Package or Reboot is null, the null-conditional yields a null Type.
                        // That matches none of the three reboot types, so such updates are left
                        // out.
                        if (AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.ForceReboot &&
                        AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.StageOnly &&
                        AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.RebootDelayed)
                        {
                            continue;
                        }

                        // Only the first title description is used. Each item is followed by a
                        // blank line.
                        TempStr += confirmRebootMsgItemFirstChar + " " + AvailableupdateList[updateguid].Package.Title.Descs[0].Value + "\r\n\r\n";
                    }
                }
            }
            // Leading spaces are removed so the warning lines up after the list.
            TempStr += forceRebootWarningMessage.TrimStart(' ');
            return TempStr;
        }

        /// <summary>
        /// Same structure as GetUpdateRebootMessage, but the header comes from
        /// CRITICAL_MESSAGEBOX_CONTENT3 with no format argument. Items are single-spaced, and one
        /// extra line break comes before the warning.
        /// </summary>
        public static string GetInstallRebootDelayedUpdateMessage(string[] forcedupdatelist, Dictionary<string, Update> AvailableupdateList, bool supportDefer, uint? deferTime, uint? deferLimit, uint? deferAttemptsRemaining)
        {
            int number = 0x2022;
            char confirmRebootMsgItemFirstChar = (char)number;
            string TempStr = string.Empty;
            string rebootDelayedMessage = "Evritra recommends that you install these updates to optimize your computer. Please note, the following updates may require your system to reboot more than once. During the rebooting process, please do not turn off your system, remove power source or accessories. We recommend saving your work in preparation for system shutdown and note your system will automatically restart when all updates are completed";
            string forceRebootWarningMessage = GetRebootWarningMessage(supportDefer, deferTime, deferLimit, deferAttemptsRemaining);
            TempStr = rebootDelayedMessage
                 + "\n\n";
            List<string> tmpForcedUpdateList;
            try
            {
                StringRepository repo = GetStringRepository();
                if (repo != null)
                {
                    forceRebootWarningMessage = supportDefer ? forceRebootWarningMessage : repo["reboot_warning"];
                    TempStr = repo["CRITICAL_MESSAGEBOX_CONTENT3"]
                        + "\n\n";
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception GetUpdateRebootMessage:{0}", e.ToString()));
            }
            tmpForcedUpdateList = new List<string>();
            // The ids are copied into a new list before iterating, so the loop works on this copy.
            tmpForcedUpdateList.AddRange(forcedupdatelist);
            if (tmpForcedUpdateList != null)
            {
                foreach (string updateguid in tmpForcedUpdateList)
                {
                    if (AvailableupdateList.ContainsKey(updateguid))
                    {
                        if (AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.ForceReboot &&
                        AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.StageOnly &&
                        AvailableupdateList[updateguid].Package?.Reboot?.Type != RebootType.RebootDelayed)
                        {
                            continue;
                        }

                        TempStr += confirmRebootMsgItemFirstChar + " " + AvailableupdateList[updateguid].Package.Title.Descs[0].Value + "\r\n";
                    }
                }
            }

            // The extra line break separates the single-spaced bullet list from the warning text.
            TempStr = TempStr + "\r\n" + forceRebootWarningMessage.TrimStart(' ');
            return TempStr;
        }

        /// <summary>
        /// Check whether the process is running
        /// </summary>
        /// <param name="processName">Process name</param>
        /// <returns>Process is running, return true; else return false</returns>
        private static bool IsProcessRunningByName(string processName)
        {
            // Returns false both when no process matches and when GetProcessesByName throws. The
            // exception is only logged.
            bool flag = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);

                if (processes != null && processes.Length > 0)
                {
                    logger.Info("find process: " + processName + " by IsProcessRunningByName.");
                    flag = true;
                    // Process found
                }
                // Process not found
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception IsProcessRunningByName:{0}", e.ToString()));
            }
            return flag;
        }

        /// <summary>
        /// Maps a culture name to a resource folder code. Examples: "zh-CN" gives "chs", "zh-TW" or
        /// "zh-HK" give "cht", "ja-JP" gives "jp", "pt-BR" gives "ptb", "nb-NO" gives "no", and
        /// "de-DE" gives "de". A null or empty name gives an empty string.
        /// </summary>
        private static string GetLocaleFromCultureInfo(string localename)
        {
            string localefromculture = string.Empty;
            string tmplocalename = localename;
            try
            {
                if (!string.IsNullOrEmpty(tmplocalename))
                {
                    // Any Chinese culture other than zh-cn is sent to the "cht" folder.
                    if (tmplocalename.StartsWith("zh-", system_System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (tmplocalename.StartsWith("zh-cn", system_System.StringComparison.OrdinalIgnoreCase))
                        {
                            localefromculture = "chs";
                        }
                        else
                        {
                            localefromculture = "cht";
                        }

                    }
                    else if (tmplocalename.Equals("ja-JP", system_System.StringComparison.OrdinalIgnoreCase) || tmplocalename.Equals("ja", system_System.StringComparison.OrdinalIgnoreCase))
                    {
                        localefromculture = "jp";
                    }
                    else if (tmplocalename.Equals("pt-br", system_System.StringComparison.OrdinalIgnoreCase))
                    {
                        localefromculture = "ptb";
                    }
                    else if (tmplocalename.Equals("nb-no", system_System.StringComparison.OrdinalIgnoreCase) || tmplocalename.Equals("nb", system_System.StringComparison.OrdinalIgnoreCase))
                    {
                        localefromculture = "no";
                    }
                    else
                    {
                        // Split always returns at least one element, so names without a hyphen,
                        // such as "fr", come back unchanged. "pt-PT" gives "pt".
                        string[] cultures = tmplocalename.Split('-');
                        if (cultures != null && cultures.Length >= 1)
                        {
                            localefromculture = cultures[0] ?? tmplocalename;
                        }
                    }
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception GetLocaleFromCultureInfo:{0}", e.ToString()));
            }
            return localefromculture;
        }

        /// <summary>
        /// Returns null when the preferred language has an empty culture name, when neither the
        /// locale file nor the English file exists, or when any step throws.
        /// </summary>
        private static StringRepository GetStringRepository()
        {
            StringRepository repo = null;
            try
            {
                string locale = string.Empty;
                // The start and stop delegates are called only when set. Stop sits in a finally,
                // so it runs even if the preferred language string is not a valid culture and the
                // CultureInfo constructor throws.
                if (DllImportWrapper.StartImpersonateLoggedOnUserFunc != null)
                {
                    DllImportWrapper.StartImpersonateLoggedOnUserFunc();
                }
                CultureInfo preferedLanguage;
                try
                {
                    preferedLanguage = new CultureInfo(PreferredLanguageUtilities.GetPreferredLanguage());
                    logger.Info("get preferred language name is " + preferedLanguage.Name);
                }
                finally
                {
                    if (DllImportWrapper.StopImpersonateLoggedOnUserFunc != null)
                    {
                        DllImportWrapper.StopImpersonateLoggedOnUserFunc();
                    }
                }
                if (!string.IsNullOrEmpty(preferedLanguage.Name))
                {
                    locale = GetLocaleFromCultureInfo(preferedLanguage.Name);
                    logger.Info(string.Format("get locale should be:[{0}]", locale));
                    // InstallDirectory is joined by plain concatenation, so it must already end
                    // with a path separator. For locale "chs", the file is
                    // resources\translated\chs\strings\TranslatedResources.rpo under it.
                    string filepath = EnvironmentManager.InstallDirectory + "resources\\translated\\" + locale + "\\strings\\TranslatedResources.rpo";
                    logger.Info(string.Format("resource file path should be:[{0}]", filepath));
                    if (File.Exists(filepath))
                    {
                        repo = new StringRepository(filepath);
                    }
                    else
                    {
                        // A locale with no translated file falls back to the English file. If that
                        // is also missing, repo stays null.
                        filepath = EnvironmentManager.InstallDirectory + "resources\\translated\\en\\strings\\TranslatedResources.rpo";
                        if (File.Exists(filepath))
                        {
                            repo = new StringRepository(filepath);
                        }
                    }
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception GetStringRepository:{0}", e.ToString()));
            }
            return repo;
        }

        /// <summary>
        /// The English fallback is fixed text and does not use timeOut. Only the localized
        /// "Force_RebootSystem_WithMinutes" template puts timeOut in at {0}.
        /// </summary>
        public static string GetForceRebootMessage(int timeOut)
        {
            string forceRebootMessage = "Your system will reboot in 5 minutes\n\nThe updates you selected will cause the system reboot after installation. If you have already saved your work, you can click OK, and your system will immediately reboot. Otherwise, you should close this message and begin saving your work prior to your system rebooting.\n\nIMPORTANT: Do not put your computer in sleep or hibernate mode, or close the computer lid as this could corrupt the updates and damage your system.\n\n";
            try
            {
                StringRepository repo = GetStringRepository();
                if (repo != null)
                {
                    // Three localized strings are joined by blank lines. If any key lookup throws,
                    // the whole English fallback is returned.
                    forceRebootMessage = string.Format(repo["Force_RebootSystem_WithMinutes"], timeOut) + "\n\n" + repo["Force_RebootSystem_MessageBox_Content"] + "\n\n" + repo["DontSuspendReminderText"];
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception Get reboot delayed package force reboot message:{0}", e.ToString()));
            }
            return forceRebootMessage;
        }

        /// <summary>
        /// Returns an empty string when no repository loads or the lookup fails.
        /// </summary>
        public static string GetStringFromNLSRepository(string key)
        {
            string value = "";
            try
            {
                StringRepository repo = GetStringRepository();
                if (repo != null)
                {
                    // Format runs with no arguments, so doubled braces in the stored value become
                    // single ones. A placeholder such as {0} raises FormatException, which the
                    // catch turns into an empty result.
                    value = string.Format(repo[key]);
                }
            }
            catch (system_System.Exception e)
            {
                logger.Info(string.Format("Exception Get value from key:{0} -> {1} error:",key , e.ToString()));
            }
            return value;
        }
    }
}
