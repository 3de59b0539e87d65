/*
 * Returns the current remote desktop connection reported by the Subscriber as the raw Payload,
 * with code 0 and type Result. The incoming string plays no part.
 */
using System;

namespace GarneVel.VirtualExpertAddin.RemoteDesktopContract
{
    public static class GetCurrentSessionCommand
    {
        public static VantageService.Utilities.Contract.Response Handle(string gatewayConn, Action<VantageService.Utilities.Contract.Response> progressCallback = null)
        {
            string result = VantageService.Utilities.RemoteDesktop.Subscriber.GetCurrentRdConnection();
            return new VantageService.Utilities.Contract.Response { ErrorCode = 0, Payload = result, Type = VantageService.Utilities.Contract.ResponseType.Result };
        }
    }
}
