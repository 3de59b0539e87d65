/*
 * Serves Get-MessagingPreference by passing the raw payload to RequestResponder's preference
 * lookup with no cancellation, then waiting for the result synchronously.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.Messaging
{
    public class GetMessagingPreferenceCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().GetMessagingPreferenceAsync(payload, progressCallback, CancellationToken.None);
            // Waits for the lookup and returns its Response unchanged.
            return task.Result;

        }
    }
}
