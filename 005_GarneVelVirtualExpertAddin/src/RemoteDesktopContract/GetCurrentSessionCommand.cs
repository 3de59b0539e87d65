/*
 * Reports the current remote session from Rescue as a JSON payload that always carries a success
 * code. Only the Pid field varies.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.RemoteDesktop;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class GetCurrentSessionCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("GetCurrentSessionCommand handle()");

            var rescue = new Rescue();

            var sessionExit = rescue.GetCurrentSession();
            // A negative value is sent as an empty Pid, and zero or above is written as digits: -1
            // gives an empty Pid, 4120 gives 4120.
            var pid = sessionExit < 0 ? "" : sessionExit.ToString();
            
            return new Response
            {
                ErrorCode = (int)ErrorCode.Success,
                ErrorDesc = ErrorCode.Success.ToMessage(),
                Payload = new GetCurrentSessionResponse()
                {
                    LastError = (int)ErrorCode.Success,
                    LastErrorMessage = ErrorCode.Success.ToMessage(),
                    Pid = pid
                }.ToJson(),
                Type = ResponseType.Single

            };
        }
    }
}
