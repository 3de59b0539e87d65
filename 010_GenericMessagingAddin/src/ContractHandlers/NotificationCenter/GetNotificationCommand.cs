/*
 * Serves Get-Notifications; RequestResponder.GetNotification returns a Response directly, so there
 * is no task to wait on.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
     public class GetNotificationCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return RequestResponder.GetInstance().GetNotification(payload, progressCallback, CancellationToken.None);
        }
    }
}
