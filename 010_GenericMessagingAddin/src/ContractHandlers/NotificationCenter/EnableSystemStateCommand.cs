/*
 * Serves Enable-SystemState through the complete-request map, because it needs the request's
 * client id rather than the payload.
 */
using GenericMessagingAddin.Entry;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class EnableSystemStateCommand
    {
        public static Response Handle(Request request, Action<Response> progressCallback = null)
        {
            // The helper's result is sent as lowercase text, and ErrorCode is fixed at 0.
            return new Response { ErrorCode = 0, Payload = NotificationSettingsHelper.EnableSystemNotification(request.GetClientId()).ToString().ToLowerInvariant() };
        }
    }
}
