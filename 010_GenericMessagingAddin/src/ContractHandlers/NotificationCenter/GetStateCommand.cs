/*
 * Serves Get-State by returning RequestResponder.GetStateCommand's Response directly; that call is
 * synchronous, so nothing here blocks on a task.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Threading;

namespace GenericMessagingAddin.ContractHandlers.NotificationCenter
{
    public class GetStateCommand
    {
        public static Response Handle(string payload, Action<Response> progressCallback = null)
        {
            return RequestResponder.GetInstance().GetStateCommand(payload, progressCallback, CancellationToken.None);
        }
    }
}
