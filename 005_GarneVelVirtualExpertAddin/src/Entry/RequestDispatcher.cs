/*
 * Routes a request to a handler by a two-level lookup, first on the contract name and then on the
 * command name. Unknown pairs and exceptions become error responses.
 */
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;

namespace GarneVel.VirtualExpertAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Every handler in the map has this shape: a raw payload string in, a Response out, and an
        /// optional callback for intermediate responses.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);

        /// <summary>
        /// Keys are compared case-sensitively by the default string comparer, so a command must
        /// match exactly: CollectData is found, but collectData is not.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap = new Dictionary<string, Dictionary<string, CommandHandler>>
        {
            { "RemoteDesktopContract", new Dictionary<string, CommandHandler>{
                    { "StartSession", RemoteDesktopContract.StartSessionCommand.Handle },
                    {"StopSession", RemoteDesktopContract.StopSessionCommand.Handle},
                    { "GetCurrentSession",RemoteDesktopContract.GetCurrentSessionCommand.Handle},
                } },

            { "VPPContract", new Dictionary<string, CommandHandler>{
                    { "CollectData",ContractHandlers.VPPContract.CollectDataCommand.Handle},
                } },

            { "UserSessionContract", new Dictionary<string, CommandHandler>{
                    { "InitiateSession",ContractHandlers.UserSessionContract.InitiateSessionCommand.Handle},
                    { "ReadSetting",ContractHandlers.UserSessionContract.ReadSettingCommand.Handle},
            } },
        };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                if (ContractHandlerMap.ContainsKey(req.Contract) &&
                    ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }

                // An unknown contract or command gives code 404 with text such as VPPContract-Scan
                // is not supported.
                return new Response
                {
                    ErrorDesc = $"{req.Contract}-{req.Command} is not supported",
                    ErrorCode = 404,
                    Type = ResponseType.Result
                };
            }
            catch (Exception e)
            {
                // Any exception from the lookup or the handler becomes a response carrying the
                // exception's HResult and message. This includes the ArgumentNullException thrown
                // for a null contract or command name.
                return new Response { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }
    }
}
