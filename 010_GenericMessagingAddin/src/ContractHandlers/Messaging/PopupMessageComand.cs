/*
 * Handles Popup-Message through the complete-request map, because it needs the caller's process id
 * as well as the payload, which a payload-only handler cannot get.
 */
using GenericMessagingAddin.Entry;
using Evritra.VantageService.Utilities.Contract;
using System;

namespace GenericMessagingAddin.ContractHandlers.Messaging
{
    public class PopupMessageComand
    {
        public static Response Handle(Request request, Action<Response> progressCallback = null)
        {
            var task = RequestResponder.GetInstance().PopupMessageAsync(request.CallerPid, request.Payload, progressCallback);
            return task.Result;
        }
    }
}
