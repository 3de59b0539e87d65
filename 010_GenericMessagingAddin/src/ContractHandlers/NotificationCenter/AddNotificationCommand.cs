/*
 * Serves Add-Notification by forwarding the payload to RequestResponder's add call and returning
 * its Response once the task completes.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class AddNotificationCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().AddNotificationAsync(payload, progressCallback, CancellationToken.None);

            // Blocks until the add finishes.
            return task.Result;
        }
    }
}
