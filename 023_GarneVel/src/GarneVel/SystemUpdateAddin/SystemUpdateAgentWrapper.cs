/*
 * Forwards each call to a SystemUpdateAgent it creates itself, so callers depend only on
 * ISystemUpdateAgentWrapper. Some calls fill fixed extra arguments.
 */
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using System;
using System.Threading.Tasks;
using Tvsu.UpdateHistory;

namespace GarneVel.SystemUpdateAddin
{
    public class SystemUpdateAgentWrapper : ISystemUpdateAgentWrapper
    {
        private readonly SystemUpdateAgent _systemUpdateAgent;
        public SystemUpdateAgentWrapper()
        {
            _systemUpdateAgent = new SystemUpdateAgent();
        }
        public PayloadTypes.DockInfoResponse GetDockInfo(string payload = "")
        {
            return _systemUpdateAgent.GetDockInfo(payload);
        }
        public Task SearchAndDownloadInstallUpdates(Tvt.Util.Enum.ExecuteType executeType, string DockId)
        {
            // The execute type and dock id are forwarded. The agent's other parameters are given
            // null and false.
            return _systemUpdateAgent.SearchAndDownloadInstallUpdates(executeType, null, null, DockId, false, null);
        }
        public Task<Tuple<DownloadAndInstallResponse, Tvsu.Logic.ProgressThread.ThreadStatus>> SystemUpdate_DownloadAndInstallUpdates(DownloadAndInstallRequest requestXml, string clientId, Action<VantageService.Utilities.Contract.Response> intermediateResponseFunction)
        {
            return _systemUpdateAgent.SystemUpdate_DownloadAndInstallUpdates(requestXml, clientId, intermediateResponseFunction);
        }
        public Task<UpdateInformationResponse> SystemUpdate_GetAvailableUpdates(UpdateInformationRequest requestXml, Action<VantageService.Utilities.Contract.Response> intermediateResponseFunction, bool forDockFirmware = false)
        {
            // Requests always go to the agent as manual searches, with false as the last argument.
            return _systemUpdateAgent.SystemUpdate_GetAvailableUpdates(requestXml, intermediateResponseFunction, Tvt.Util.Enum.ExecuteType.MANUAL, false);
        }
        public void Set_IsInstancesRunning(bool isInstancesRunning)
        {
            _systemUpdateAgent.Set_IsInstancesRunning(isInstancesRunning);
        }
        public bool Get_IsInstancesRunning()
        {
            return _systemUpdateAgent.Get_IsInstancesRunning();
        }

        public void CancelKeepAlive()
        {
            _systemUpdateAgent.CancelKeepAlive();
        }

        public Task CheckUpdateTasklist()
        {
            // Passes null as the agent's only argument.
            return _systemUpdateAgent.CheckUpdateTasklist(null);
        }

        public void RemoveInstalledLastTimePackage(UpdateInformationResponse result, System.Collections.Generic.Dictionary<string, DetailedUpdateHistory> history)
        {
            _systemUpdateAgent.RemoveInstalledLastTimePackage(result, history);
        }
    }

}
