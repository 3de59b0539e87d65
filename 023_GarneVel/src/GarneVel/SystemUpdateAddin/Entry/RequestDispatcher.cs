/*
 * HandleRequest turns a host Request into a Response. It checks the contract and command, looks up
 * a handler in a table built once in the constructor, runs it, and writes the returned value into
 * the payload as JSON. A thrown exception becomes an error response instead. Every command except
 * the unload one is bracketed by ContractAgent.RequestStarted and RequestFinished. Search, install
 * and automatic update first ask the agent whether an instance is running, and if so they answer
 * with the busy status instead of starting. Search and automatic update clear that flag when they
 * finish.
 */
using System;
using System.Collections.Generic;
using Evritra.Modern.Contracts.SystemOptimization.SystemUpdate;
using Evritra.Modern.SystemOptimizationTypes.Contracts.SystemUpdate;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Tvt.Util.Enum;

namespace GarneVel.SystemUpdateAddin.Entry
{
    /// <summary>
    /// Routes a request of contract SystemOptimization.SystemUpdate by its command (the names that
    /// GetCapabilities lists) to the agent; the payloads are JSON.
    /// </summary>
    public class RequestDispatcher
    {
        /// <summary>
        /// Each handler gets the raw request and the progress callback and returns any object,
        /// which HandleRequest serializes with Json.NET; only the search and install handlers use
        /// the callback.
        /// </summary>
        public delegate object CommandHandler(Request req, Action<Response> progressCallback);

        /// <summary>The status of a search or install that finds the agent busy with another (what SUHelper reads as busy).</summary>
        private const string StatusBusy = "21";

        private readonly SystemUpdateAgent _agent;
        private readonly Dictionary<string, CommandHandler> _commands;

        public RequestDispatcher(SystemUpdateAgent agent)
        {
            _agent = agent;
            // Two command names map to DownloadAndInstallUpdates, so the contract's own name and
            // the common download-and-install name run the same code. Asynchronous agent methods
            // are waited on with GetAwaiter().GetResult(), so each request blocks until its work
            // is done.
            _commands = new Dictionary<string, CommandHandler>
            {
                { "Get-Capability", (r, p) => _agent.GetCapabilities() },
                { "Get-AvailableUpdates", GetAvailableUpdates },
                { "Do-DownloadAndInstallUpdates", DownloadAndInstallUpdates },
                { ContractConstants.Get.CommandNameCommonDownloadAndInstall, DownloadAndInstallUpdates },
                { "Do-ControlUpdateProgress", (r, p) => _agent.SystemUpdate_ControlUpdateProgress(Payload<ControlUpdateRequest>(r)) },
                { "Set-Proxy", (r, p) => _agent.SystemUpdate_SetProxy(Payload<SetProxyRequest>(r)) },
                { "Set-UNCCredential", (r, p) => _agent.SetUNCCredential(Payload<SetUNCCredentialRequest>(r)) },
                { "Get-UpdateParameters", (r, p) => _agent.GetUpdateParameters() },
                { "Get-CriticalUpdateNumber", (r, p) => _agent.GetCriticalUpdateNumber(Payload<CriticalUpdateRequest>(r)).GetAwaiter().GetResult() },
                { "Get-UpdateSchedule", (r, p) => _agent.SystemUpdate_GetUpdateSchedule() },
                { "Set-UpdateSchedule", (r, p) => _agent.SystemUpdate_SetUpdateSchedule(Payload<SetScheduleRequest>(r)) },
                { "Get-UpdateHistory", (r, p) => _agent.GetUpdateRecord() },
                { "Get-MostRecentUpdateInfo", (r, p) => _agent.GetMostRecentUpdateInfo() },
                { "Do-ExitWindows", (r, p) => _agent.DoExitWindows(Payload<ExitWindowsRequest>(r)) },
                { ContractConstants.Get.CommandNameSetIgnoredUpdates, (r, p) => _agent.SetIgnoredUpdates(Payload<SetIgnoredUpdateRequest>(r)) },
                { ContractConstants.Get.CommandNameGetIgnoredUpdates, (r, p) => _agent.GetIgnoredUpdates() },
                { ContractConstants.Get.CommandNameDoUnloadPlugin, (r, p) => _agent.UnloadAddin(true) },
                { ContractConstants.Get.CommandNameDeleteHisotryItems, (r, p) => _agent.DeleteUpdateHistoryItems(Payload<DeleteHistoryItemsRequest>(r)) },
                { ContractConstants.Get.CommandNameInsertHistoryItems, (r, p) => _agent.InsertUpdateHistoryItems(Payload<InsertHistoryItemsRequest>(r)) },
                { "Do-AutoUpdate", AutoUpdate }
            };
        }

        public Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            // The contract and the command must both match, so a known command sent under another
            // contract name still gets 404.
            if (req.Contract != ContractConstants.Get.ContractName || !_commands.ContainsKey(req.Command))
            {
                return new Response
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.Result
                };
            }
            // the unload request itself does not keep the add-in loaded
            var counted = req.Command != ContractConstants.Get.CommandNameDoUnloadPlugin;
            if (counted)
            {
                ContractAgent.RequestStarted();
            }
            try
            {
                // Payloads are deserialized inside the handlers, so a payload that fails to parse
                // also lands in the catch below.
                var result = _commands[req.Command](req, progressCallback);
                // The result is always serialized, so a handler that returns null gives the JSON
                // text null with ErrorCode 0.
                return new Response { ErrorCode = 0, Payload = JsonConvert.SerializeObject(result), Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                // Errors are returned, not thrown: the exception's HResult becomes ErrorCode and
                // its message becomes ErrorDesc, still as a Result.
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message, Type = ResponseType.Result };
            }
            finally
            {
                // Runs on success and on failure alike, so each counted RequestStarted is matched
                // by exactly one RequestFinished.
                if (counted)
                {
                    ContractAgent.RequestFinished();
                }
            }
        }

        /// <summary>The payload as T; an empty payload is a request with no fields set.</summary>
        private static T Payload<T>(Request req) where T : new() =>
            string.IsNullOrEmpty(req.Payload) ? new T() : JsonConvert.DeserializeObject<T>(req.Payload);

        /// <summary>
        /// When busy, this sends a progress message through the callback and answers with the busy
        /// status, leaving the running flag alone. Otherwise it searches and clears the flag in the
        /// finally block, even when the search throws.
        /// </summary>
        private object GetAvailableUpdates(Request req, Action<Response> progressCallback)
        {
            if (_agent.Get_IsInstancesRunning())
            {
                _agent.SendProgressMsgIfInstanceIsRunning(progressCallback, SystemUpdateAgent.MSG_TYPE.GetAvailableUpdate);
                return new UpdateInformationResponse { Status = StatusBusy };
            }
            try
            {
                return _agent.SystemUpdate_GetAvailableUpdates(Payload<UpdateInformationRequest>(req), progressCallback).GetAwaiter().GetResult();
            }
            finally
            {
                _agent.Set_IsInstancesRunning(false);
            }
        }

        /// <summary>
        /// The busy check and the progress message work the same way as in GetAvailableUpdates.
        /// Only Item1 of the agent's tuple is returned, and a null tuple gives null.
        /// </summary>
        private object DownloadAndInstallUpdates(Request req, Action<Response> progressCallback)
        {
            if (_agent.Get_IsInstancesRunning())
            {
                _agent.SendProgressMsgIfInstanceIsRunning(progressCallback, SystemUpdateAgent.MSG_TYPE.DownloadAndInstall);
                return new DownloadAndInstallResponse { Status = StatusBusy };
            }
            return _agent.DownloadAndInstallUpdatesForContract(Payload<DownloadAndInstallRequest>(req), req.ClientId, progressCallback).GetAwaiter().GetResult()?.Item1;
        }

        /// <summary>SUHelper's automatic update: search, then download and install what the options select.</summary>
        private object AutoUpdate(Request req, Action<Response> progressCallback)
        {
            // The busy answer is an anonymous object with a lower-case status member, unlike the
            // typed responses of search and install, and no progress message is sent.
            if (_agent.Get_IsInstancesRunning())
            {
                return new { status = StatusBusy };
            }
            try
            {
                var options = Payload<AutoUpdateRequest>(req);
                // The request's AllowDefer goes through as the last argument, and null is passed
                // in place of the progress callback.
                _agent.SearchAndDownloadInstallUpdates(ExecuteType.CmdAutoUpdate, req.ClientId, options, null, options.AllowDefer).GetAwaiter().GetResult();
                // Status 0 is returned only after the search, download and install have finished,
                // because the call above blocks until then.
                return new { status = "0" };
            }
            finally
            {
                _agent.Set_IsInstancesRunning(false);
            }
        }
    }
}
