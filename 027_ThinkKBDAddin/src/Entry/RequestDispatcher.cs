/*
 * Sends each add-in request through a two-level table, keyed first by contract name and then by
 * command name, to a handler that takes the raw payload and an optional progress callback. An
 * unknown pair gets a 404 result response. An exception thrown during lookup or handling becomes a
 * response that carries the exception's HResult and message. The caller's client id goes into a
 * static field before dispatch.
 */
using System;
using System.Collections.Generic;
using Evritra.VantageService.Utilities.Contract;
using ThinkKBDAddin.ContractHandlers.QuickCleanHandler;
using ThinkKBDAddin.PayloadTypes.QuickClean;

namespace ThinkKBDAddin.Entry
{
    /// <summary>
    /// Routes a request by contract name and then by command name to a handler.
    /// </summary>
    public static class RequestDispatcher
    {
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// The client of the latest request; FileSecurityAgent records it with a launch-app file.
        /// </summary>
        public static string clientID;

        /// <summary>
        /// Only the QuickClean contract and its three commands are registered, and lookups are
        /// case-sensitive because the dictionaries use the default string comparer.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    QuickCleanConstants.Get.ContractName,
                    new Dictionary<string, CommandHandler>
                    {
                        {QuickCleanConstants.Get.CommandName_GetLockState, GetLockState.Handle },
                        {QuickCleanConstants.Get.CommandName_GetTimeRemaining, GetTimeRemaining.Handle },
                        {QuickCleanConstants.Get.CommandName_SetLockTime, SetLockTime.Handle }
                    }
                }
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // This runs before routing, so the field holds the current request's client even
                // when the contract is unknown; each request overwrites it.
                clientID = req.ClientId;
                if (ContractHandlerMap.ContainsKey(req.Contract)
                    && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // This response sets Type to Result, while the exception response below leaves
                // Type at its default.
                return new Response
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.Result
                };
            }
            catch (Exception ex)
            {
                // A null Contract or Command makes ContainsKey throw, which also lands here.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }
}
