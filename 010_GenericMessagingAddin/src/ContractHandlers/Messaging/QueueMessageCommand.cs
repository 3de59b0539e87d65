/*
 * Serves Queue-Message by handing the payload and progress callback to RequestResponder's queueing
 * call and blocking until it yields a Response.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.Messaging
{
    public class QueueMessageCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().QueueMessageAsync(payload, progressCallback, CancellationToken.None);
            return task.Result;
        }
    }
}
