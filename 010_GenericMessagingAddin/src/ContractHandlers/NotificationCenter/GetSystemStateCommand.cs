/*
 * Serves Get-SystemState through the complete-request map, using the request's client id to read
 * the system notification settings.
 */
using GenericMessagingAddin.Entry;
using GenericMessagingAddin.Utilities;
using Evritra.VantageService.Utilities.Contract;
using System;


namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class GetSystemStateCommand
    {
        public static Response Handle(Request request, Action<Response> progressCallback = null)
        {
            // The settings go out through ToString without lowercasing, unlike Enable-SystemState.
            return new Response { ErrorCode = 0, Payload = NotificationSettingsHelper.GetSystemNotificationSettings(request.GetClientId()).ToString() };
        }
    }
}
