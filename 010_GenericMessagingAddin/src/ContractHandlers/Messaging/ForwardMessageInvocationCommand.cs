/*
 * Adapts the Forward-MessageInvocation command to RequestResponder's notification-invoked call and
 * blocks until that task finishes.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.Messaging
{
    public class ForwardMessageInvocationCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().NotificationInvokedAsync(payload, progressCallback, CancellationToken.None);
            // Blocks the dispatcher's thread; a fault surfaces as an AggregateException, which
            // HandleRequest catches.
            return task.Result;
        }


    }
}
