/*
 * Routes each incoming request to a handler by looking up its contract name, then its command
 * name, in a fixed two-level table. The handler receives the request payload and the caller's
 * progress callback, and its Response is returned unchanged. Unknown pairs and any exception
 * thrown during handling become error responses instead of reaching the caller.
 */
namespace GarneVel.ModernPreloadAddin.Entry.Dispatcher
{
    using System;
    using System.Collections.Generic;
    using ContractHandlers;
    using VantageService.Utilities.Contract;

    /// <summary>
    /// The delegate type to define command handler.
    /// </summary>
    /// <param name="payload"></param>
    /// <param name="progressCallback"></param>
    /// <returns></returns>
    public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

    /// <summary>
    /// Dispatch the request to the corresponding handler.
    /// </summary>
    public static class RequestDispatcher
    {
        /// <summary>
        /// The outer key is the contract and the inner key the command, and only ImController is
        /// registered. For example, Contract ImController with Command Install-EntitledApps runs
        /// HandleInstallEntitledApps. Keys match case-sensitively under the default comparer.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    "ImController",
                    new Dictionary<string, CommandHandler>
                    {
                        { "Is-Entitled", ModernPreloadHandlers.HandleIsEntitled },
                        { "Get-EntitledApps", ModernPreloadHandlers.HandleGetEntitledApps },
                        { "Get-AppsRedemptionCodes", ModernPreloadHandlers.HandleGetAppsRedemptionCodes },
                        { "Install-EntitledApps", ModernPreloadHandlers.HandleInstallEntitledApps },
                    }
                }
            };

        /// <summary>
        /// Do dispatcher
        /// </summary>
        /// <param name="req"></param>
        /// <param name="progressCallback"></param>
        /// <returns></returns>
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.ContainsKey(req.Contract) &&
                    ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // An unregistered contract or command yields ErrorCode 404 with a description such
                // as "ImController-Foo is not supported".
                return new Response
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.Data
                };
            }
            catch (Exception ex)
            {
                // Exceptions, such as malformed JSON inside a handler or a null contract or
                // command in the lookup, become a response carrying the exception's HResult and
                // message.
                return new Response
                {
                    ErrorCode = ex.HResult,
                    ErrorDesc = ex.Message
                };
            }
        }
    }
}
