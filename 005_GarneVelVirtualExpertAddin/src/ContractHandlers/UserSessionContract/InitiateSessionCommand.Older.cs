/*
 * Stores the whole payload, unparsed, as the machine-level setting under the literal key
 * veBffBaseUri. It reports only an error code: 0 when the write returns true, and 1 when it
 * returns false or throws.
 */
using GarneVel.VirtualExpertAddin.PayloadTypes.UserSessionContract;
using GarneVel.VirtualExpertAddin.Utils;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GarneVel.VirtualExpertAddin.ContractHandlers.UserSessionContract
{
    public static class InitiateSessionCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("InitiateSessionCommand.Handle");
            int errCode = AddinSettingHelper.Write("veBffBaseUri", payload) ? 0 : 1;
            return new Response { ErrorCode = errCode};
        }
    }
}
