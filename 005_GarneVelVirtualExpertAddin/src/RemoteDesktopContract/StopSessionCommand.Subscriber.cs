/*
 * Unsubscribes from a remote desktop connection named by the raw payload. A null or empty message
 * from the subscriber means success with code 0, and any other message gives code 1 with a failure
 * prefix.
 */
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class StopSessionCommand
    {
        public static VantageService.Utilities.Contract.Response Handle(string gatewayConn, Action<VantageService.Utilities.Contract.Response> progressCallback = null)
        {
            string errMsg = string.Empty;
            try 
            {
                errMsg = VantageService.Utilities.RemoteDesktop.Subscriber.UnSubscribeRdConnection(gatewayConn);
                bool succeeded = string.IsNullOrEmpty(errMsg);
                errMsg = succeeded ? "Success" : "RemoteDesktop VantageFramework stop session failed: " + errMsg;
                return new VantageService.Utilities.Contract.Response { ErrorCode = succeeded ? 0 : 1, ErrorDesc = errMsg, Payload = errMsg, Type = VantageService.Utilities.Contract.ResponseType.Result };
            }
            catch (Exception e) 
            {
                // Exceptions give code 1 and type Error, unlike the Result type used for reported
                // failures.
                return new VantageService.Utilities.Contract.Response { ErrorCode = 1, ErrorDesc = "RemoteDesktop stop session failed with an exception: "+e.Message, Payload = "RemoteDesktop stop session failed with an exception: " + e.Message, Type = VantageService.Utilities.Contract.ResponseType.Error };
            }
        }
    }
}
