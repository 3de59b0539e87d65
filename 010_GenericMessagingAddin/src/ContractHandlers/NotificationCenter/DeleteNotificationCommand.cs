/*
 * Serves Delete-Notifications by passing the raw payload to RequestResponder's delete call and
 * blocking on the task for the Response.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class DeleteNotificationCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().DeleteNotificationAsync(payload, progressCallback, CancellationToken.None);
            return task.Result;
        }
    }
}
