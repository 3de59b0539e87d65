/*
 * Stops the remote session through Rescue and always answers with a success response whose JSON
 * payload repeats the success code and message.
 */
using GarneVel.VirtualExpertAddin.Common;
using GarneVel.VirtualExpertAddin.RemoteDesktop;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class StopSessionCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            LogUtil.Logger.Trace("StopSessionCommand handle()");
            var rescue = new Rescue();

            // Nothing returned by StopSession is inspected, so the response is success whenever
            // the call returns. An exception is not caught here.
            rescue.StopSession();

            return new Response
            {
                ErrorCode = (int)ErrorCode.Success,
                ErrorDesc = ErrorCode.Success.ToMessage(),
                Payload = new StopSessionResponse()
                {
                    LastError = (int)ErrorCode.Success, 
                    LastErrorMessage = ErrorCode.Success.ToMessage() 
                }.ToJson(),
                Type = ResponseType.Single

            };
        }
    }
}
