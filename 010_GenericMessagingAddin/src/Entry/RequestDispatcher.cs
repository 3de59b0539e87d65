/*
 * Routes each Request to a handler by looking up its Contract and then its Command in two nested
 * maps. Payload-only handlers are tried first, and handlers that need the whole Request, for its
 * client id or caller pid, are tried second. A miss in both maps gives a 404 Response. An
 * exception from a handler becomes a Response with the exception's HResult and message, so handler
 * failures come back as Responses rather than exceptions.
 */
using GenericMessagingAddin.ContractHandlers.Messaging;
using GenericMessagingAddin.ContractHandlers.NotificationCenter;
using Evritra.VantageService.Utilities.Contract;
using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Entry
{
    public static class RequestDispatcher
    {
        /// <summary>
        /// Signature for handlers that need only the payload string.
        /// </summary>
        public delegate Response CommandHandler(string payload, Action<Response> progressCallback = null);
        /// <summary>
        /// Signature for handlers that need the full Request.
        /// </summary>
        public delegate Response CompleteCommandHandler(Request res, Action<Response> progressCallback = null);

        /// <summary>
        /// Keys use the default case-sensitive string comparer, so "notificationcenter" would not
        /// match "NotificationCenter".
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>{
                {
                    "SystemManagement.Messaging",
                    new Dictionary<string, CommandHandler>
                    {
                        {"Queue-Message", QueueMessageCommand.Handle},
                        {"Forward-MessageInvocation" , ForwardMessageInvocationCommand.Handle },
                        {"Get-MessagingPreference" , GetMessagingPreferenceCommand.Handle },
                        {"Set-MessagingPreference" , SetMessagingPreferenceCommand.Handle },
                    }
                },
                {
                    "NotificationCenter",
                    new Dictionary<string, CommandHandler>
                    {
                        {"Get-Notifications", GetNotificationCommand.Handle},
                        {"Read-Notifications", ReadNotificationCommand.Handle},
                        {"Delete-Notifications", DeleteNotificationCommand.Handle},
                        {"Get-State", GetStateCommand.Handle},
                        {"Set-State", SetStateCommand.Handle},
                        {"Add-Notification", AddNotificationCommand.Handle},
                    }
                }
            };

        /// <summary>
        /// Both maps hold the same two contracts, so each contract's commands are split between
        /// them; if a command name appeared in both, the first map would win.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CompleteCommandHandler>> CompleteContractHandlerMap = new Dictionary<string, Dictionary<string, CompleteCommandHandler>>{
                {
                    "NotificationCenter",
                    new Dictionary<string, CompleteCommandHandler>
                    {
                        {"Get-SystemState", GetSystemStateCommand.Handle},
                        {"Enable-SystemState", EnableSystemStateCommand.Handle},
                    }
                },
                {
                    "SystemManagement.Messaging",
                    new Dictionary<string, CompleteCommandHandler>
                    {
                        {"Popup-Message", PopupMessageComand.Handle}
                    }
                }
            };

        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // For example, with Contract "NotificationCenter" and Command "Get-SystemState",
                // the contract is found here but the command is not, so control falls through to
                // the complete map.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }
                else
                {
                    if (CompleteContractHandlerMap.ContainsKey(req.Contract) && CompleteContractHandlerMap[req.Contract].ContainsKey(req.Command))
                    {
                        return CompleteContractHandlerMap[req.Contract][req.Command](req, progressCallback);
                    }
                }

                // For example, Contract "Foo" with Command "Bar" gives ErrorDesc "Foo-Bar is not
                // supported" and ErrorCode 404.
                return new Response() { ErrorDesc = req.Contract + "-" + req.Command + " is not supported", ErrorCode = 404, Type = ResponseType.NOTSET };
            }
            catch (Exception e)
            {
                // Faults from Task.Result arrive wrapped in AggregateException, so the HResult and
                // message here are the wrapper's, not the inner exception's.
                return new Response() { ErrorCode = e.HResult, ErrorDesc = e.Message };
            }
        }
    }
}
