/*
 * Subscribes to a remote desktop connection whose connection string is the raw payload. The
 * subscriber signals success by returning a null or empty message.
 */
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class StartSessionCommand
    {
        public static VantageService.Utilities.Contract.Response Handle(string gatewayConn, Action<VantageService.Utilities.Contract.Response> progressCallback = null)
        {
            string errMsg = string.Empty;
            try 
            {
                errMsg = VantageService.Utilities.RemoteDesktop.Subscriber.SubscribeRdConnection(gatewayConn);
                bool succeeded = string.IsNullOrEmpty(errMsg);
                // For example, an empty message gives code 0 with Success. A message of timeout
                // gives code 1, with the failure prefix followed by timeout in both ErrorDesc and
                // Payload.
                errMsg = succeeded ? "Success" : "RemoteDesktop VantageFramework connection failed: " + errMsg;
                return new VantageService.Utilities.Contract.Response { ErrorCode = succeeded ? 0 : 1, ErrorDesc = errMsg, Payload = errMsg, Type = VantageService.Utilities.Contract.ResponseType.Result };
            }
            catch (Exception e) 
            {
                // A thrown exception becomes code 1 with type Error rather than Result. Callers
                // therefore see a different response type for exceptions than for reported
                // failures.
                return new VantageService.Utilities.Contract.Response { ErrorCode = 1, ErrorDesc = "RemoteDesktop SubscribeRdConnection with an exception: "+e.Message, Payload = "RemoteDesktop SubscribeRdConnection with an exception: " + e.Message, Type = VantageService.Utilities.Contract.ResponseType.Error };
            }
            
        }
    }
}
