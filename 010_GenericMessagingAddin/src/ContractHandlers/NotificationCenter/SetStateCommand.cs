/*
 * Serves Set-State by calling RequestResponder's asynchronous state setter and taking .Result
 * inline, which blocks the caller until the setter completes.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class SetStateCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return RequestResponder.GetInstance().SetStateCommandAsync(payload, progressCallback, CancellationToken.None).Result;
        }
    }
}
