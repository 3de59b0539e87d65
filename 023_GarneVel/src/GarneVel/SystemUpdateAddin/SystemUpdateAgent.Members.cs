/*
 * Holds the state and small helpers that the agent's partial parts share. The instance-running
 * flag is claimed and released through Get_IsInstancesRunning and Set_IsInstancesRunning under
 * thisLock, and a delayed restart pins it. The status response has its own lock. Session file
 * paths are rebuilt from the app data folder on every read. A plugin run-once task that never ran
 * is replayed through OnScheduleEvent, and package IDs are sorted by reboot type before a
 * scheduled download and install.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using GarneVel.SystemUpdateAddin.ScheduleUpdate;
using Tvsu.Environment;
using Tvsu.Util;
using Tvsu.Util.Log;
using Tvt.Util.Enum;
using ThreadStatus = Tvsu.Logic.ProgressThread.ThreadStatus;

namespace GarneVel.SystemUpdateAddin
{
    /// <summary>The fields and helpers that the agent's pieces share.</summary>
    public partial class SystemUpdateAgent
    {
        private static readonly TvsuLogger logger = TvsuLogger.Instance;
        internal readonly MessagePumpManager messagePumpManager = new MessagePumpManager();

        private static bool _IsReportProgress;
        private static int _callGetStatusCount;
        /// <summary>
        /// Static, so every agent instance shares it; while it is true, Set_IsInstancesRunning
        /// leaves the running flag unchanged.
        /// </summary>
        private static bool _isDelayedRestartRunning;
        private static bool _isRebootNeeded;
        /// <summary>
        /// Guarded by thisLock; it is set by the claim in Get_IsInstancesRunning and cleared
        /// through Set_IsInstancesRunning(false).
        /// </summary>
        private bool _isInstanceRunning;
        private readonly object thisLock = new object();
        private bool IsCheckingOrInstalling;
        private bool IsCheckUpdateTaskRunning;
        private bool IsCancelingWhenChecking;
        private Response _currentStatusResponse;
        /// <summary>
        /// Lock for _currentStatusResponse only, separate from thisLock, so holding one never
        /// blocks the other.
        /// </summary>
        private readonly object _currentStatusResponseLock = new object();
        private systemUpdateStatusDelegate _systemupdatestatusdelegate;

        /// <summary>
        /// Recomputed on each access from the app data folder's session subfolder rather than
        /// cached.
        /// </summary>
        private string _IgnoredUpdatesXmlPath => Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "IgnoredUpdates.xml");
        private string _SentMetricOfPackage => Path.Combine(EnvironmentManager.GetAppDataFolder(), "session", "ProblematicUpdates.xml");
        private string _UpdateScheduleXmlPath => _ScheduleUpdateXMLReader.UpdateScheduleXmlPath;
        private string _ScheduleTaskPath => ScheduleUpdateBaseAgent.ScheduleTaskPath;
        private string _ScheduleWeeklyTaskName => ScheduleUpdateBaseAgent.ScheduleWeeklyTaskName;
        /// <summary>A folder that only a preloaded system has.</summary>
        private string _FolderOnlyHaveInPreloadOS => Path.Combine(VantageConfigUtil.VantageRoot, "Preload");

        private bool IsNetworkAvailable()
        {
            // The connection flags are discarded and 0 is passed as the reserved argument; only
            // the boolean result counts.
            return InternetGetConnectedState(out _, 0);
        }

        /// <summary>
        /// A session that the former update plug-in scheduled (its run-once task has not run) is run
        /// by this add-in now, as the run-once task would.
        /// </summary>
        private void CheckAndRunSearchAndInstall_FromPluginMigration()
        {
            if (PluginRunOnceTaskExistsAndNeverRan())
            {
                // Started on the thread pool and not awaited, so the caller returns before the
                // session runs; OnScheduleEvent claims the run flag and does its own cleanup.
                Task.Run(() => OnScheduleEvent(ConfigScheduleTaskSubscription.OnceTaskName));
            }
        }

        /// <summary>The packages in install order: those needing no reboot first, reboots last.</summary>
        private string[] OrderBeforeSchedulerDownloadAndInstall(ArrayList packageIds, ExecuteType executeType)
        {
            var updates = new Dictionary<string, Tvsu.Beans.Update>();
            var reverse = new Dictionary<Tvsu.Beans.Update, string>();
            Tvsu.Engine.PluginDataBase.Instance.GetPluginDataBase(ref updates, ref reverse);
            // An ID missing from the plugin database, or a package with no reboot entry, gets key
            // 0; OrderBy is stable, so IDs with equal keys keep their input order.
            return packageIds.Cast<string>()
                .OrderBy(id => updates.TryGetValue(id, out var u) && u.Package.Reboot != null ? (int)u.Package.Reboot.Type : 0)
                .ToArray();
        }

        /// <summary>The download and install that the contract's command starts.</summary>
        internal Task<System.Tuple<Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, ThreadStatus>> DownloadAndInstallUpdatesForContract(
            Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallRequest requestXml, string clientId, System.Action<Response> intermediateResponseFunction) =>
            DownloadAndInstallUpdatesAndHandleResult(requestXml, clientId, intermediateResponseFunction, true);

        /// <summary>The name under which the agent's callers start a download and install.</summary>
        public Task<System.Tuple<Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallResponse, ThreadStatus>> SystemUpdate_DownloadAndInstallUpdates(
            Modern.Contracts.SystemOptimization.SystemUpdate.DownloadAndInstallRequest requestXml, string clientId, System.Action<Response> intermediateResponseFunction) =>
            StartDownloadAndInstallUpdatesAsync(requestXml, clientId, intermediateResponseFunction);

        private void SendMetricWhenScheduleTaskDidNotRun(string info) => SendScheduleSubscriptionMetric(info);

        /// <summary>
        /// Reported as an exception event under the current launch mode; OnScheduleEvent sets
        /// SCHEDULED only after its early checks, so earlier failures carry the previous mode.
        /// </summary>
        public static void SendScheduleSubscriptionMetric(string info) =>
            NewMetricCollection.Exception(new MetricEventFactory.ExceptionEventTaskParams { ExceptionInfo = info }, MetricEventFactory.LaunchMode);
    }
}
