/*
 * Serves Set-MessagingPreference by forwarding the payload and progress callback to
 * RequestResponder's setter with CancellationToken.None, so the call cannot be cancelled, then
 * blocking for its Response.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.Messaging
{
    /// <summary>
    /// SetMessagingPreferences API
    /// </summary>
    public class SetMessagingPreferenceCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().SetMessagingPreferenceAsync(payload, progressCallback, CancellationToken.None);
            return task.Result;

        }
    }
}
