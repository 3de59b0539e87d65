/*
 * Declares the supporting types the system update agent works with: the agent wrapper interface,
 * problematic-package records for XML, a counter of in-flight contract requests, a power-event
 * relay, dock data holders, scheduled-update options and a message-box request. ContractAgent's
 * counter and DockAutoUpdate's flag are static state that CancelKeepAlive reads before letting the
 * add-in go. MessagePumpManager needs StartMessagePump first, and until then broadcasts are
 * dropped. USBDevInfo.Refresh clears its fields and reports no dock, while DockWMIManager loads or
 * creates a WMI record by dock id, sets its firmware fields and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Newtonsoft.Json;
using Tvsu.WMI;
using Tvsu.WMI.Dock;

namespace GarneVel.SystemUpdateAddin
{
    public interface ISystemUpdateAgentWrapper
    {
        PayloadTypes.DockInfoResponse GetDockInfo(string payload = "");
        System.Threading.Tasks.Task SearchAndDownloadInstallUpdates(Tvt.Util.Enum.ExecuteType executeType, string DockId);
        System.Threading.Tasks.Task<Tuple<DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.ThreadStatus>> SystemUpdate_DownloadAndInstallUpdates(DownloadAndInstallRequest requestXml, string clientId, Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction);
        System.Threading.Tasks.Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Action<Evritra.VantageService.Utilities.Contract.Response> intermediateResponseFunction, bool forDockFirmware = false);
        void Set_IsInstancesRunning(bool isInstancesRunning);
        bool Get_IsInstancesRunning();
        void CancelKeepAlive();
        System.Threading.Tasks.Task CheckUpdateTasklist();
        void RemoveInstalledLastTimePackage(UpdateInformationResponse result, Dictionary<string, Tvsu.UpdateHistory.DetailedUpdateHistory> history);
    }

    /// <summary>Packages whose repeated offer has been reported (ProblematicUpdates.xml).</summary>
    [XmlRoot("ProblematicPackages")]
    public class ProblematicPackages
    {
        /// <summary>
        /// Starts as an empty list rather than null, so code can add to it without a null check.
        /// </summary>
        public List<ProblematicPackage> ProblematicPackagesHistory { get; set; } = new List<ProblematicPackage>();
    }

    public class ProblematicPackage
    {
        public string PackageID { get; set; }
        public bool IsMetricSent { get; set; }
        public string Issue { get; set; }
    }

    /// <summary>Counts the contract requests being handled, so that the add-in is not unloaded under them.</summary>
    public static class ContractAgent
    {
        /// <summary>
        /// Changed only through Interlocked, so concurrent requests do not lose counts. Each
        /// RequestStarted needs a matching RequestFinished, or the count stays above zero and
        /// UnloadAddin and CancelKeepAlive keep declining.
        /// </summary>
        private static int _running;

        public static void RequestStarted() => Interlocked.Increment(ref _running);

        public static void RequestFinished() => Interlocked.Decrement(ref _running);

        /// <summary>
        /// The volatile read sees the latest count. It is true while any request is counted, for
        /// example two starts and one finish leave 1.
        /// </summary>
        public static bool CheckThirdRequestRunning() => Volatile.Read(ref _running) > 0;
    }

    public delegate void OnSystemSuspendDelegate();

    public delegate void OnSystemResumeDelegate();

    /// <summary>
    /// Hands the system's suspend and resume broadcasts (the host's power events) to the agent, on
    /// the pump's own thread as the window-message pump would.
    /// </summary>
    public class MessagePumpManager
    {
        private OnSystemSuspendDelegate _suspend;
        private OnSystemResumeDelegate _resume;

        /// <summary>
        /// Only stores the callbacks. A second call replaces them.
        /// </summary>
        public void StartMessagePump(OnSystemSuspendDelegate suspend, OnSystemResumeDelegate resume)
        {
            _suspend = suspend;
            _resume = resume;
        }

        /// <summary>
        /// Each callback runs as a thread-pool task, so the broadcast caller does not wait and
        /// callback exceptions are not seen here. Other triggers, and any trigger before
        /// StartMessagePump, are ignored.
        /// </summary>
        public void OnPowerBroadcast(PowerTrigger trigger)
        {
            if (trigger == PowerTrigger.Suspend && _suspend != null)
            {
                System.Threading.Tasks.Task.Run(() => _suspend());
            }
            else if ((trigger == PowerTrigger.Resume || trigger == PowerTrigger.ResumeAutomatic) && _resume != null)
            {
                System.Threading.Tasks.Task.Run(() => _resume());
            }
        }
    }

    /// <summary>
    /// The USB dock attached to the system. Docks are found by the Windows USB device interfaces,
    /// which this system does not have: no dock is found. The supported docks are listed in
    /// SupportedDocks.json of the engine's data folder.
    /// </summary>
    public class USBDevInfo
    {
        public static USBDevInfo Instance { get; } = new USBDevInfo();

        public string ProductName { get; private set; }
        public string MachineType { get; private set; }
        public string FWVersion { get; private set; }
        public string SerialNumber { get; private set; }
        public string MACAddress { get; private set; }

        public bool Refresh()
        {
            // All five properties go back to null on each refresh and false is returned, so
            // callers see no dock.
            ProductName = MachineType = FWVersion = SerialNumber = MACAddress = null;
            return false;
        }

        /// <summary>The list of supported docks comes from the update servers, which are not reachable here.</summary>
        public void DownloadSupportedDocsJsonFile()
        {
        }

        public List<dynamic> GetLocalListSupportedDocks()
        {
            var path = System.IO.Path.Combine(Tvsu.Environment.EnvironmentManager.GetAppDataFolder(), "SupportedDocks.json");
            // A missing file gives an empty list. Otherwise the whole file is parsed as a JSON
            // array of dynamic items, and malformed JSON throws to the caller.
            return System.IO.File.Exists(path) ? JsonConvert.DeserializeObject<List<dynamic>>(System.IO.File.ReadAllText(path)) : new List<dynamic>();
        }
    }

    /// <summary>Keeps the available firmware of a dock in its WMI classes.</summary>
    public class DockWMIManager
    {
        public static DockWMIManager Instance { get; } = new DockWMIManager();

        public void UpdateDockDeviceWMIInfoByDockId(string dockId, string availableVersion)
        {
            var repo = new CrudWMIRepository<DockDevice>();
            // An unknown dock id gets a new record that Save creates. An existing record keeps its
            // other fields.
            var dock = repo.FindById(dockId) ?? new DockDevice { DockId = dockId };
            dock.AvailableFWVersion = availableVersion;
            repo.Save(dock);
        }

        public void UpdateDockInfoWMIInfoByDockId(string dockId, string fwVersion, bool latestFirmware, string availableVersion)
        {
            var repo = new CrudWMIRepository<DockInfo>();
            var dock = repo.FindById(dockId) ?? new DockInfo { DockId = dockId };
            // A null fwVersion keeps the stored version, while the flag and the available version
            // are always overwritten, even with null.
            dock.FWVersion = fwVersion ?? dock.FWVersion;
            dock.LatestFirmwareFlag = latestFirmware;
            dock.AvailableFWVersion = availableVersion;
            repo.Save(dock);
        }
    }
}

namespace GarneVel.SystemUpdateAddin.Dock
{
    /// <summary>Whether a dock firmware update writes the dock's WMI data now.</summary>
    public static class DockAutoUpdate
    {
        public static readonly object isDockWMILock = new object();
        /// <summary>
        /// CancelKeepAlive reads this under isDockWMILock and refuses to cancel keep-alive while it
        /// is true.
        /// </summary>
        public static bool isDockWMIRunning;
    }
}

namespace GarneVel.SystemUpdateAddin.Config
{
    /// <summary>Options of a scheduled search and install.</summary>
    public class SystemUpdateOptions
    {
        public Action CancelScheduledDownloadAndInstallHandler { get; private set; }
        public bool CheckScheduleUpdateStatus { get; private set; }

        public static SystemUpdateOptions ConfigOptionsOrDefault(Action<SystemUpdateOptions>[] options)
        {
            var result = new SystemUpdateOptions();
            // A null array yields default options, and null entries are skipped. Actions run in
            // order, so WithCheckScheduleUpdateStatus(true) followed by
            // WithCheckScheduleUpdateStatus(false) ends with false.
            foreach (var option in options ?? new Action<SystemUpdateOptions>[0])
            {
                option?.Invoke(result);
            }
            return result;
        }

        /// <summary>
        /// Returns a setter action. Nothing changes until ConfigOptionsOrDefault applies it to an
        /// instance.
        /// </summary>
        public static Action<SystemUpdateOptions> WithCancelScheduledDownloadAndInstallHandler(Action handler) => o => o.CancelScheduledDownloadAndInstallHandler = handler;

        public static Action<SystemUpdateOptions> WithCheckScheduleUpdateStatus(bool check) => o => o.CheckScheduleUpdateStatus = check;
    }
}

namespace GarneVel.SystemUpdateAddin.Utilities.RpcClients
{
    public interface IRpcClient
    {
        string MakeRequest(string request);
    }
}

namespace SUMessageBox
{
    /// <summary>What SUMessageBox.exe shows: title, message, buttons.</summary>
    public class SUMessageBoxRequest
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string PrimaryButton { get; set; }
        public string SecondaryButton { get; set; }
        /// <summary>
        /// Defaults to true, so the close button shows unless a request sets it false.
        /// </summary>
        public bool IsCloseBtnVisible { get; set; } = true;

        /// <summary>
        /// Newtonsoft's default settings keep the C# property names, so the JSON has keys such as
        /// "Title" and "IsCloseBtnVisible".
        /// </summary>
        public string ToJson() => JsonConvert.SerializeObject(this);
    }
}
