/*
 * Serves Read-Notifications by forwarding the payload to RequestResponder's read call and blocking
 * until the Response is available.
 */
using Evritra.VantageService.Utilities.Contract;
using GenericMessagingAddin.Entry;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class ReadNotificationCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().ReadNotificationAsync(payload, progressCallback, CancellationToken.None);
            return task.Result;            
        }
    }
}
