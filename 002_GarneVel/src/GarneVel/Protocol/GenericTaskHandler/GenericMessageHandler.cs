/*
 * Forwards protocol activations whose query mentions notificationId to a messaging plugin over
 * RPC. HandleForegroundRequest filters the activation and passes the whole query to
 * ForwardToGenericMessaging. That method wraps it with PrepareNotificationInvokedRequest, sends it
 * through a new RpcClient, and counts any non-blank reply as success. Exceptions are logged and
 * turned into a false result.
 */
using GarneVel;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;
using System;
using Windows.ApplicationModel.Activation;

namespace GarneVel.Protocol.GenericTaskHandler
{
    public sealed class GenericMessageHandler
    {
        /// <summary>
        /// Lazy with its default mode builds the single handler on the first GetInstance call, and
        /// only one thread creates it.
        /// </summary>
        private static readonly Lazy<GenericMessageHandler> Instance = new Lazy<GenericMessageHandler>(() =>
        {
            return new GenericMessageHandler();
        });

        private const string NotificationInvokedContractName = @"SystemManagement.Messaging";
        private const string NotificationInvocationCommandName = @"Forward-MessageInvocation";

        private GenericMessageHandler()
        {
        }

        public static GenericMessageHandler GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Handle protocol invocation, if the invocation belongs to generic framework then returns true.
        /// </summary>
        /// <param name="activatedArgs">Activated arguments.</param>
        /// <returns>Boolean.</returns>
        public bool HandleForegroundRequest(VantageActivationArgs activatedArgs)
        {
            var argPassed = false;
            try
            {
                var argument = string.Empty;

                // Check if any background task results directly. 
                if (!(activatedArgs is null) && activatedArgs.Kind == ActivationKind.Protocol)
                {
                    var query = activatedArgs.Uri?.Query;

                    // This is a case-insensitive substring test on the whole query, leading '?'
                    // included, and the full query string is what gets forwarded.
                    if (!string.IsNullOrWhiteSpace(query) && query.Contains(@"notificationId", StringComparison.OrdinalIgnoreCase))
                    {
                        argument = query;
                    }
                }

                // Activations that are null, not of protocol kind, or without notificationId leave
                // the argument empty, so nothing is sent and false is returned.
                if (!string.IsNullOrEmpty(argument))
                {
                    argPassed = ForwardToGenericMessaging(argument);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Info($"Exception while HandleForegroundRequest. Message: {e.Message}");
            }

            return argPassed;
        }

        /// <summary>
        /// Request for Forwarding Parameter to Generic Messaging SA Plugin.
        /// </summary>
        /// <param name="argument">Text Request.</param>
        /// <returns>Boolean.</returns>
        public bool ForwardToGenericMessaging(string argument)
        {
            var result = false;
            try
            {
                string request = PrepareNotificationInvokedRequest(argument);
                // A new client is created for every forward, and the connection is not reused.
                RpcClient rpcClient = new RpcClient("8EEFA2E8-D033-4A08-A484-139C0B09371D");

                var response = rpcClient.MakeRequest(request);

                // If response is empty then consider failure.
                if (!String.IsNullOrWhiteSpace(response))
                {
                    result = true;
                }

                LogUtil.Logger.Info($"SendGenericMessagingPluginRequest response: {response}");
            }
            catch (Exception ex)
            {
                // The argument is included in the log so a failed forward can be matched to its
                // query.
                LogUtil.Logger.Info($"GenericMessageHandler: Exception while making plugin request. Type: {ex.GetType().FullName}, Message: {ex.Message}, Arg: {argument}");
            }

            return result;
        }

        private static string PrepareNotificationInvokedRequest(string argument)
        {
            // The argument is quoted with single quotes. For example, ?notificationId=1 becomes
            // {'arguments':'?notificationId=1'}.
            var payload = $"{{'arguments':{JsonConvert.ToString(argument, '\'')}}}";
            // The payload is escaped again as a JSON string, so the payload field is a string
            // rather than an object, for example "payload":"{'arguments':'?notificationId=1'}".
            return $"{{\"contract\":\"{NotificationInvokedContractName}\",\"command\":\"{NotificationInvocationCommandName}\",\"payload\":{JsonConvert.ToString(payload)}}}";
        }
    }
}
