/*
 * Responds when a notification is activated. It parses the query-string style arguments into a
 * notification id, plugin name and clicked button, and looks up the stored message for that id. It
 * then runs four steps in a fixed order: launch the arguments as a URI when they name no
 * activation type, send the action to the named plugin through a broker request, raise a custom
 * event for that plugin, and log a clicked metric. A single lazily created instance serves all
 * callers and keeps no state between calls.
 */
namespace GenericMessagingAddin.Services.NotificationHandler
{
    #region Imports
    using GenericMessagingAddin.Model;
    using GenericMessagingAddin.PayloadTypes.Messaging;
    using GenericMessagingAddin.PayloadTypes.Messaging.ForwardMessageInvocationCommand;
    using GenericMessagingAddin.Services.Repositories.Messages;
    using GenericMessagingAddin.Shared.Telemetry;
    using GenericMessagingAddin.Utilities;
    using Evritra.Modern.CoreTypes.Contracts.Messaging.v2;
    using Evritra.Modern.ImController.ImClient.Models;
    using Evritra.Modern.ImController.ImClient.Services;
    using Evritra.VantageService.Utilities;
    using Evritra.VantageService.Utilities.EventHub;
    using SLRecs;
    using System;
    using System.Collections.Specialized;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using Windows.System;
    using EventArgs = Evritra.VantageService.Utilities.EventHub.EventArgs;

    #endregion

    /// <summary>
    /// Notification responder
    /// </summary>
    public class NotificationResponder
    {
        /// <summary>
        /// The instance
        /// </summary>
        private static readonly Lazy<NotificationResponder> Instance = new Lazy<NotificationResponder>(() => new NotificationResponder());

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationResponder"/> class.
        /// </summary>
        private NotificationResponder()
        {
        }

        /// <summary>
        /// Get Instance
        /// Usage : NotificationResponder.GetInstance().HandleNotificationAsync(...);
        /// </summary>
        /// <returns>notification responder instance</returns>
        public static NotificationResponder GetInstance()
        {
            // Lazy<T> in its default mode runs the factory at most once, so every caller receives
            // the same instance, created on the first call.
            return Instance.Value;
        }

        /// <summary>
        /// Handles the notification asynchronous. 
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>Task</returns>
        public async Task HandleNotificationAsync(NotificationInvokedDetailsRequest request)
        {
            // Any exception that a step does not catch itself, such as one from parsing or from
            // the custom event, is logged by message only and skips the steps after it.
            try
            {
                // A null request does nothing. A null parse result is passed on through ?. as
                // null, and each later step then returns without acting.
                if (request != null)
                {
                    // Parse the notification with information.
                    var notificationAction = await this.ParseNotification(request);

                    // Handle the messagecenter action
                    await this.HandleMessageCenterActionAsync(notificationAction?.Item1, notificationAction?.Item3);

                    #region Notification Channel

                    // Dispatch the message to the plug-in
                    await this.DispatchNotificationToPluginAsync(notificationAction?.Item1);

                    // Dispatch the message to the Addin
                    this.DispatchNotificationToAddin(notificationAction?.Item1);

                    #endregion

                    // log the clicked metric
                    await this.LogClickedActionMetricAsync(notificationAction);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Handle the notification action to display the page.
        /// </summary>
        /// <param name="notificationInvokedRequest">The request. Parameter will look like this: param?notificationId=c2cd1d63-aea0-4424-8145-ae6f67027cec&plugin=forcedlogoffplugin</param>
        /// <returns>Task. The notification action arguments</returns>
        private async Task<Tuple<NotificationAction, string, Message>> ParseNotification(NotificationInvokedDetailsRequest notificationInvokedRequest)
        {
            // Missing keys leave these fields as empty strings rather than null, and the message
            // stays null unless a notificationid key is present.
            LogUtil.Logger.Info("Started Parsing the notification in ParseNotification()");
            
            string notificationId = string.Empty;
            string pluginName = string.Empty;
            string buttonClicked = string.Empty;
            Message message = null;

            // Returning null here makes every step that follows a no-op, including the metric.
            if (notificationInvokedRequest == null || string.IsNullOrEmpty(notificationInvokedRequest.Arguments))
            {
                return null;
            }

            string param = notificationInvokedRequest.Arguments;
            
            // remove the 'param?'
            if (param.StartsWith("param?", StringComparison.InvariantCultureIgnoreCase))
            {
                // The prefix is matched without regard to case, so
                // "param?notificationId=abc&plugin=x" becomes "notificationId=abc&plugin=x" before
                // it is parsed.
                param = param.Substring("param?".Length);
            }

            // parse the notification arguments
            NameValueCollection keyPairs = HttpUtility.ParseQueryString(param);
            // An empty remainder, for example when the arguments are only "param?", parses to zero
            // pairs and falls through to the null return below.
            if (keyPairs.Count > 0)
            {
                // Enumerating a NameValueCollection yields its keys. A bare value with no '=' is
                // stored under a null key, which the whitespace check below skips.
                foreach (var key in keyPairs)
                {
                    // Keys are lowercased before they are compared, so "NotificationId" and
                    // "notificationid" are treated alike. Unknown keys are ignored.
                    if (!string.IsNullOrWhiteSpace((string)key))
                    {
                        if (((string)key).ToLowerInvariant() == "notificationid")
                        {
                            notificationId = keyPairs[(string)key];
                            // The message lookup happens during parsing. It returns null instead
                            // of throwing when the id is not a GUID or no message is found.
                            message = await this.GetMessageFromNotificationId(notificationId);
                        }
                        else if (((string)key).ToLowerInvariant() == "plugin")
                        {
                            pluginName = keyPairs[(string)key];
                        }
                        else if (((string)key).ToLowerInvariant() == "buttonclicked")
                        {
                            buttonClicked = keyPairs[(string)key];
                        }
                    }
                }

                // The result is built whenever at least one pair was parsed, even if no key was
                // recognised. It keeps the unmodified arguments, prefix included, which the launch
                // step later uses as the URI.
                return new Tuple<NotificationAction, string, Message>(
                    new NotificationAction()
                    {
                        NotificationArguments = notificationInvokedRequest.Arguments,
                        NotificationID = notificationId,
                        PluginName = pluginName,
                    }, 
                    buttonClicked,
                    message);
            }

            return null;
        }

        /// <summary>
        /// handle the metric stuff.
        /// </summary>
        /// <param name="notificationAction">The notification action</param>
        /// <returns>the task</returns>
        private async Task LogClickedActionMetricAsync(Tuple<NotificationAction, string, Message> notificationAction)
        {
            // Each value is read through ?. so that a null tuple or a null action just leaves
            // these values null.
            string notificationId = notificationAction?.Item1?.NotificationID;
            string actionId = notificationAction?.Item2;
            Message message = notificationAction?.Item3;

            try
            {
                // The metric is logged only when both an id and a resolved message exist, so a
                // message that cannot be found means no metric.
                if (!string.IsNullOrWhiteSpace(notificationId) && message != null)
                {
                    MessagingEvent MessagingEvent = null;

                    // Messages of type "DesktopMessage" or "SLRecsMessage" are logged as critical
                    // popup clicks. Every other type is logged as a message clicked event, and
                    // both carry the clicked button value as the action id.
                    if (message.MessageType.Equals("DesktopMessage") || message.MessageType.Equals("SLRecsMessage"))
                    {
                        //its critical popup
                        MessagingEvent = EventFactory.CreateCriticalPopupClickedEvent(message.Association, Convert.ToString(message.Id), message.Title, message.SessionId , actionId);
                        await EventLogger.GetInstance().Log(MessagingEvent);
                    }
                    else
                    {
                        //it is messagecenter message
                        MessagingEvent = EventFactory.CreateMessageClickedEvent(message.Association, message.Id.ToString(), message.Title, message.SessionId, actionId);
                        await EventLogger.GetInstance().Log(MessagingEvent);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures to build or log the event are written to the log and not rethrown,
                // because this is the last step of the flow.
                LogUtil.Logger.Error(string.Format("NotificationResponder: exception trying to log the clicked metric for notificationId: {0}. ErrMsg:{1}", notificationId, ex.Message));
            }
        }

        /// <summary>
        /// Dispatch Notification pressed event to the plug-in.
        /// </summary>
        /// <param name="notificationAction">The notification action</param>
        /// <returns>Task</returns>
        private async Task DispatchNotificationToPluginAsync(NotificationAction notificationAction)
        {
            try
            {
                // Without a plugin name there is no target for the broker request, so nothing is
                // sent.
                if (notificationAction != null && !string.IsNullOrWhiteSpace(notificationAction.PluginName))
                {
                    LogUtil.Logger.Info(" Started dispatching the Notification to the plugin: " + notificationAction.PluginName);

                    // The whole action is serialised to XML and becomes the command parameter the
                    // plugin receives.
                    var parameter = notificationAction.ToXml();

                    var request = new ContractRequest
                    {
                        PluginName = notificationAction.PluginName,
                        Name = ContractConstants.Get.ContractName,
                        Command = new ContractCommandRequest
                        {
                            Name = ContractConstants.Get.CommandNameReceiveMessageAction,
                            Parameter = parameter,
                            RequestType = string.Empty
                        }
                    };

                    var agent = new BrokerRequestAgent();

                    // The token is cancelled after seven seconds. Any exception MakeRequestAsync
                    // throws, whether from cancellation or anything else, is caught below. The
                    // using block disposes the source once the await finishes.
                    using (var cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(7)))
                    {
                        await agent.MakeRequestAsync(
                            request,
                            null,
                            cancellationSource.Token);

                        // This line runs once the await completes. The response from the broker is
                        // not checked.
                        LogUtil.Logger.Info("Notification dispatched to the plugin: " + notificationAction.PluginName);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while DispatchNotificationToPluginAsync. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Dispatch notification event to the addin
        /// </summary>
        /// <param name="notificationAction">The action.</param>
        private void DispatchNotificationToAddin(NotificationAction notificationAction)
        {
            // There is no try/catch in this method, so an exception from FireCustomEvent goes to
            // HandleNotificationAsync's catch and the metric step is skipped.
            if (notificationAction == null || string.IsNullOrEmpty(notificationAction.PluginName))
            {
                LogUtil.Logger.Warn("Skip DispatchNotificationToAddinAsync since parameter is null or null/empty pluginName");
                return;
            }

            // The event name is derived from the plugin name. For example, plugin
            // "forcedlogoffplugin" gives "forcedlogoffplugin_MessagingNotification", with the
            // action as JSON in the event arguments.
            var retCode = EventHelper.FireCustomEvent(new EventArgs.Event()
            {
                Name = notificationAction.PluginName + "_MessagingNotification",
                EventArgs = notificationAction.ToJson()
            });

            // Any nonzero return code is treated as failure but is only logged.
            if (retCode != 0)
            {
                LogUtil.Logger.Warn($"Failed to DispatchNotificationToAddinAsync. ErrCode: {retCode}");
            }
        }

        /// <summary>
        /// Handles the message center action asynchronous.
        /// </summary>
        /// <param name="notificationAction">The notification action.</param>
        /// <param name="message">the message</param>
        /// <returns>Task</returns>
        private async Task HandleMessageCenterActionAsync(NotificationAction notificationAction, Message message)
        {
            try
            {
                if (notificationAction != null)
                {
                    if (!string.IsNullOrWhiteSpace(notificationAction.NotificationArguments))
                    {
                        // Both substrings are searched anywhere in the arguments, ignoring case.
                        // If either one is present, nothing is launched.
                        if (notificationAction.NotificationArguments.IndexOf("activationType=background", StringComparison.InvariantCultureIgnoreCase) == -1 
                        && notificationAction.NotificationArguments.IndexOf("activationType=foreground", StringComparison.InvariantCultureIgnoreCase) == -1)
                        {
                            // Default options let the system pick the handler for the URI. A
                            // target package is set only for the schemes matched below.
                            LauncherOptions launcherOptions = new LauncherOptions();

                            // if deep link is for vantage
                            if (IsVantageProtocol(notificationAction.NotificationArguments))
                            {
                                // A resolved message supplies its own package family name. Without
                                // one, a fixed package family name is used.
                                launcherOptions.TargetApplicationPackageFamilyName = message != null ? message.PackageFamilyName : "E046963F.EvritraCompanion_k1h2ywk1493x8";
                            }

                            // The Uri constructor throws for strings that are not absolute URIs,
                            // for example ones still starting with "param?", and the catch below
                            // logs it. The boolean from LaunchUriAsync is only logged.
                            bool launchResult = await Launcher.LaunchUriAsync(new Uri(notificationAction.NotificationArguments), launcherOptions);

                            LogUtil.Logger.Info(string.Format("HandleMessageCenterActionAsync {0}", launchResult));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while HandleMessageCenterActionAsync. ErrMsg: " + ex.Message);
            }
        }

        /// <summary>
        /// Get the message using notificationId
        /// </summary>
        /// <param name="notificationId">The string of notificationId</param>
        /// <returns>task. Message object of messageCenter</returns>
        private async Task<Message> GetMessageFromNotificationId(string notificationId)
        {
            // Starting with null means every failure path below ends in a null result instead of
            // an exception.
            Message message = null;

            try
            {
                // An id that is empty or not a GUID makes the Guid constructor throw a
                // FormatException, which is logged, and the method then returns null.
                var guid = new Guid(notificationId);
                // Messages of this kind are read from a resource. All others are looked up first
                // in the campaign digest and then in the local message cache.
                if (SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(guid))
                {
                    message = MessageAcquisitionHelper.GetMessageFromResource(guid);
                }
                else
                {
                    var messageManager = new CampaignDigestManager();

                    // get the message from campaign digest
                    message = await messageManager.GetMessageAsync(guid);

                    // get the message from [MessagesCache]
                    if (message == null)
                    {
                        // This runs only when the digest has no message for the id. Null is
                        // returned if neither source has one.
                        message = await LocalMessageRespository.GetInstance().GetMessageAsync(guid);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Exception while GetMessage. ErrMsg: " + ex.Message);
            }

            return message;
        }

        /// <summary>
        /// Checks if the given deep link is a vantage scheme
        /// </summary>
        /// <param name="notificationArguments">deep link value</param>
        /// <returns>true or false</returns>
        private bool IsVantageProtocol(string notificationArguments)
        {
            // if deep link is empty /null return false
            if (string.IsNullOrWhiteSpace(notificationArguments))
            {
                // Empty or whitespace arguments never count as a match, so no target package is
                // set for them.
                return false;
            }

            // The prefix checks below are done on lowercase text, which makes the scheme match
            // work for any casing.
            var lowercasedNotificationArguments = notificationArguments.ToLowerInvariant();


            // Returns true only when the arguments begin with one of the five listed scheme
            // prefixes, each including its colon. A scheme that merely appears later in the string
            // does not match.
            return lowercasedNotificationArguments.StartsWith("evritra-vantage3:") ||
                   lowercasedNotificationArguments.StartsWith("evritra-metro-discovery:") ||
                   lowercasedNotificationArguments.StartsWith("evritra-metro-companion:") ||
                   lowercasedNotificationArguments.StartsWith("evritra-companion:") ||
                   lowercasedNotificationArguments.StartsWith("evritra-metro-settings:")
                ;
        }
    }
}
