/*
 * Shows a message as a desktop popup and reports how it ended. DisplayMessageAsync picks a path
 * from the message's template name. The generic template goes through ShowDesktopMessage and both
 * SLRecs variations through SLRecsDesktopMessage. Each deserializes the template data into a popup
 * model and blocks a pool thread until the message manager's window task ends. A click whose
 * result names a plugin is forwarded to that plugin through the broker, and SLRecs templates also
 * notify an SLRecsNotificationResponder on click or expiry, before the desktop outcome is mapped
 * to a DisplayResult. A single lazily created instance is shared, so its semaphore limits every
 * caller to one SLRecs popup at a time.
 */
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Notify;
using Evritra.Messaging.Desktop.Agent;
using System.Threading;
using GenericMessagingPlugin.Services;
using GenericMessagingPlugin.Shared;
using Evritra.Messaging.Desktop.Agent.Model;
using Evritra.Messaging.Desktop.Agent.Services;
using Evritra.Modern.CoreTypes.Utilities;
using Evritra.Modern.ImController.ImClient.Models;
using Evritra.Modern.ImController.ImClient.Services;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using SLRecs;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using Constants = Evritra.Messaging.Desktop.Agent.Constants;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingPlugin.Visualization.Popup
{
    public class DesktopPopupAgent : INotificationDisplayAgent
    {
        private readonly IStringLoader _stringLoader;
        /// <summary>
        /// The count starts at 1. SLRecsDesktopMessage holds it for as long as an SLRecs popup is
        /// on screen and turns away a second request instead of queueing it.
        /// </summary>
        private readonly SemaphoreSlim _semaphoreSlimSlRecs = new SemaphoreSlim(1);

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode builds the instance at most once, even when several
        /// threads race into GetInstance, so every caller shares the same semaphore and string
        /// loader.
        /// </summary>
        private static readonly Lazy<DesktopPopupAgent> Instance = new Lazy<DesktopPopupAgent>(() => new DesktopPopupAgent());

        public static DesktopPopupAgent GetInstance()
        {
            return Instance.Value;
        }

        private DesktopPopupAgent()
        {
            _stringLoader = StringLoader.GetInstance();
        }

        public async Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken)
        {
            var result = DisplayResult.Unknown; // Initial assumption
            try
            {
                // A null message also lands here through the null-conditional, so it is reported
                // as Invalid rather than throwing.
                if (String.IsNullOrWhiteSpace(message?.TemplateData))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Message {message?.Id} has invalid desktop template data");
                    result = DisplayResult.Invalid;
                    return result;
                }

                // This stays null when the template name is neither generic nor an SLRecs
                // variation, and ConvertDesktopResultToDisplayResult then yields Unknown.
                DesktopResult desktopResult = null;
                if (message.TemplateName.Equals(Constants.DesktopTemplateType.generic.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    desktopResult = await ShowDesktopMessage(message, cancelToken);
                }
                else if (message.TemplateName.Equals(Constants.DesktopTemplateType.SLRecsVariation1.ToString(), StringComparison.InvariantCultureIgnoreCase) ||
                     message.TemplateName.Equals(Constants.DesktopTemplateType.SLRecsVariation2.ToString(), StringComparison.InvariantCultureIgnoreCase))
                {
                    desktopResult = await SLRecsDesktopMessage(message, cancelToken);
                }

                // Forwarding needs both a click and a plugin name in the result. A click with no
                // plugin goes straight to the result mapping.
                if (desktopResult?.DesktopDisplayResult == DesktopDisplayResult.Clicked && !string.IsNullOrWhiteSpace(desktopResult.EventPlugin))
                {
                    // Special action (link) was clicked, invoke corresponding plugin, pass in parameter
                    var wasSuccessful = await ForwardClickEventToPluginAsync(desktopResult, message.Id.ToString());
                    Logger.Log(Logger.LogSeverity.Info,
                        $"Forward message's: {message.Id} click event: {desktopResult.EventParamForPlugin} to plugin: {desktopResult.EventPlugin}. Success: {wasSuccessful}");

                    // This check is case-insensitive and matches any template name containing
                    // "slrec", so both SLRecs variations reach the responder, which gets only the
                    // uiresult value from the click parameter.
                    if (message.TemplateName.ToLower().Contains("slrec"))
                    {
                        var responder = new SLRecsNotificationResponder();
                        responder.ReceiveNotification("finish", GetUIResultParam(desktopResult.EventParamForPlugin));
                    }
                }
                else if (desktopResult?.DesktopDisplayResult == DesktopDisplayResult.Expired)
                {
                    // On expiry nothing is forwarded to the plugin. SLRecs templates only tell the
                    // responder that the popup closed and pass the raw parameter string unparsed.
                    if (!string.IsNullOrWhiteSpace(desktopResult?.EventPlugin) && message.TemplateName.ToLower().Contains("slrec"))
                    {
                        var responder = new SLRecsNotificationResponder();
                        responder.ReceiveNotification("close", desktopResult.EventParamForPlugin);
                    }
                }

                // This also runs after the click and expiry branches, so a forwarded click still
                // returns DisplayedAndClicked whether or not the forwarding succeeded.
                result = ConvertDesktopResultToDisplayResult(desktopResult);
            }
            catch (Exception e)
            {
                // Any failure, including one in forwarding or in the responder, is reported as
                // Error instead of reaching the caller.
                Logger.Log(e, $"WinNotifyAgent: Exception displaying desktop notification {message?.Id}");
                result = DisplayResult.Error;
            }

            return result;
        }

        /// <summary>
        /// Extracts the uiresult value from a query-string style parameter, matching the key
        /// case-insensitively. For example, "UIResult=accept&amp;page=2" gives "accept". A bare
        /// "accept" parses to a null key, and a string with no uiresult key is returned unchanged.
        /// </summary>
        private string GetUIResultParam(string arguments)
        {
            NameValueCollection paramDictionary = HttpUtility.ParseQueryString(arguments);
            // An empty string parses to no pairs, so it is returned as is.
            if (paramDictionary.Count <= 0)
            {
                return arguments;
            }

            foreach (string key in paramDictionary)
            {
                if (key?.ToLowerInvariant() == "uiresult")
                {
                    return paramDictionary[key];
                }
            }

            return arguments;
        }

        /// <summary>
        /// StartNew runs the work on a pool thread so the blocking Wait does not hold the caller.
        /// The outer task yields the window's DesktopResult, or null when the template name matches
        /// neither branch.
        /// </summary>
        private Task<DesktopResult> ShowDesktopMessage(Message message, CancellationToken cancelToken)
        {
            return Task.Factory.StartNew(() =>
            {
                // Cancellation is checked only once, before any window is created. After that, the
                // token passed to the message manager is all that can stop the display.
                if (cancelToken.IsCancellationRequested)
                {
                    return new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.Canceled };
                }

                var messageManager = MessageManager.GetInstance();

                Task<DesktopResult> displayMessageWindowTask = null;

                if (message.TemplateName.Equals(Constants.DesktopTemplateType.generic.ToString(),
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    var desktopMessage = ConvertMessageToDesktopMessage(message);
                    displayMessageWindowTask = messageManager.DisplayMessageAsync(desktopMessage, cancelToken,
                        Constants.WindowType);
                }
                else if (message.TemplateName.Equals(Constants.DesktopTemplateType.SLRecsVariation1.ToString(),
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    var slrecsDesktopMessage = ConvertMessageToSLRecsDesktopMessage(message);
                    displayMessageWindowTask = messageManager.DisplaySLRecsMessageAsync(slrecsDesktopMessage, cancelToken);
                }

                // Wait rethrows a failed window task as an AggregateException, which surfaces
                // through the awaited task into the catch in DisplayMessageAsync.
                displayMessageWindowTask?.Wait();
                return displayMessageWindowTask?.Result;
            });
        }

        /// <summary>
        /// Shows an SLRecs popup while holding the single-slot semaphore. It opens the one-page or
        /// two-page window through the view runner and blocks a pool thread until the message
        /// manager's task completes.
        /// </summary>
        private Task<DesktopResult> SLRecsDesktopMessage(Message message, CancellationToken cancelToken)
        {
            return Task.Factory.StartNew(() =>
            {
                if (cancelToken.IsCancellationRequested)
                {
                    return new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.Canceled };
                }

                var slrecsDesktopMessage = ConvertMessageToSLRecsDesktopMessage(message);
                var messageManager = MessageManager.GetInstance();

                // When another popup already holds the slot, this request returns Invalid at once
                // rather than waiting, so overlapping SLRecs messages are dropped rather than
                // queued.
                if (_semaphoreSlimSlRecs.CurrentCount == 0)
                {
                    return new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.Invalid };
                }

                _semaphoreSlimSlRecs.Wait();
                try
                {
                    // The manager's display task is started before the window is shown, and its
                    // result is what this method returns.
                    var displaySLRecsMessageWindowTask = messageManager.DisplaySLRecsMessageAsync(slrecsDesktopMessage, cancelToken);
                    var runner = MessageDisplayViewRunner.GetInstance();
                    string slrecsWindowName = String.Empty;
                    if (message.TemplateName == Constants.DesktopTemplateType.SLRecsVariation1.ToString())
                    {
                        // two page slrecs
                        slrecsWindowName = Constants.SLRecsTwoPageWindow;
                    }
                    else if (message.TemplateName == Constants.DesktopTemplateType.SLRecsVariation2.ToString())
                    {
                        // one page slrecs
                        slrecsWindowName = Constants.SLRecsOnePageWindow;
                    }

                    runner.ShowMessageWindow(slrecsWindowName);
                    displaySLRecsMessageWindowTask.Wait();
                    return displaySLRecsMessageWindowTask.Result;
                }
                finally
                {
                    // Released once the window task has finished or failed, so the slot stays
                    // taken for the whole time the popup is shown.
                    _semaphoreSlimSlRecs.Release();
                }
            });
        }

        /// <summary>
        /// Maps the popup outcome onto DisplayResult name for name, except that Clicked becomes
        /// DisplayedAndClicked and Expired becomes DisplayedAndDismissed. A null result gives a
        /// null switch value that matches no case, so Unknown is returned.
        /// </summary>
        private DisplayResult ConvertDesktopResultToDisplayResult(DesktopResult desktopResult)
        {
            var result = DisplayResult.Unknown;
            switch (desktopResult?.DesktopDisplayResult)
            {
                case DesktopDisplayResult.Canceled:
                    result = DisplayResult.Canceled;
                    break;
                case DesktopDisplayResult.Displayed:
                    result = DisplayResult.Displayed;
                    break;
                case DesktopDisplayResult.Clicked:
                    result = DisplayResult.DisplayedAndClicked;
                    break;
                case DesktopDisplayResult.Expired:
                    result = DisplayResult.DisplayedAndDismissed;
                    break;
                case DesktopDisplayResult.Error:
                    result = DisplayResult.Error;
                    break;
                case DesktopDisplayResult.Invalid:
                    result = DisplayResult.Invalid;
                    break;
                case DesktopDisplayResult.Unknown:
                    result = DisplayResult.Unknown;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Builds the generic popup model from the deserialized template and copies each option
        /// into a new Option list. It returns null for an empty message Id.
        /// </summary>
        private DesktopMessage ConvertMessageToDesktopMessage(Message message)
        {
            if (Guid.Empty == message.Id)
                return null;

            var desktopTemplate = Evritra.Modern.Utilities.Services.Serializer.Deserialize<Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.DesktopPopupGenericTemplate>(message.TemplateData);
            // Reading Result blocks until the app display name for the message's association is
            // loaded. That name becomes the popup title, while the message title becomes
            // FriendlyName.
            var task = _stringLoader.GetStringAsync(message.Association, "App.DisplayName");
            DesktopMessage desktopMessage = new DesktopMessage()
            {
                Id = message.Id,
                Title = task.Result,
                Header = desktopTemplate.Header,
                Subheader = desktopTemplate.Subheader,
                Description = desktopTemplate.Description,
                OptionList = new List<Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option>(),
                LocalizationList = new List<DesktopMessage.TextResource>(),
                LearnMoreDescription = desktopTemplate.LearnMoreDescription,
                FriendlyName = message.Title,
                AppId = message.Association,
                SessionId = message.SessionId
            };

            // A template without options still yields an empty, non-null OptionList.
            if (desktopTemplate.OptionList != null)
            {
                foreach (var option in desktopTemplate.OptionList)
                {
                    desktopMessage.OptionList.Add(new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option()
                    {
                        Content = option.Content,
                        Protocol = option.Protocol,
                        SiftEventParam = option.SiftEventParam,
                        SiftEventPlugin = option.SiftEventPlugin
                    });
                }
            }

            return desktopMessage;
        }

        /// <summary>
        /// Performs the same conversion for SLRecs templates, with a separate option list for each
        /// page. A null deserialized template leaves the title and pages null, but both option
        /// lists are still created empty.
        /// </summary>
        private SLRecsMessage ConvertMessageToSLRecsDesktopMessage(Message message)
        {
            if (Guid.Empty == message.Id)
                return null;
            var slrecsDesktopTemplate = Evritra.Modern.Utilities.Services.Serializer.Deserialize<DesktopPopupSLRecsTemplate>(message.TemplateData);

            SLRecsMessage slrecsMessage = new SLRecsMessage()
            {
                Id = message.Id,
                Title = slrecsDesktopTemplate?.TitleBar,
                PageOne = slrecsDesktopTemplate?.PageOne,
                PageTwo = slrecsDesktopTemplate?.PageTwo,
                PageOneOptionList = new List<Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option>(),
                PageTwoOptionList = new List<Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option>(),
                FriendlyName = message.Title,
                AppId = message.Association,
                SessionId =  message.SessionId
            };

            if (slrecsDesktopTemplate?.PageOne?.OptionList != null)
            {
                foreach (var option in slrecsDesktopTemplate.PageOne.OptionList)
                {
                    slrecsMessage.PageOneOptionList.Add(new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option()
                    {
                        Content = option.Content,
                        Protocol = option.Protocol,
                        SiftEventParam = option.SiftEventParam,
                        SiftEventPlugin = option.SiftEventPlugin
                    });
                }
            }

            if (slrecsDesktopTemplate?.PageTwo?.OptionList != null)
            {
                foreach (var option in slrecsDesktopTemplate.PageTwo.OptionList)
                {
                    slrecsMessage.PageTwoOptionList.Add(new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery.Option()
                    {
                        Content = option.Content,
                        Protocol = option.Protocol,
                        SiftEventParam = option.SiftEventParam,
                        SiftEventPlugin = option.SiftEventPlugin
                    });
                }
            }

            return slrecsMessage;
        }

        /// <summary>
        /// Sends the click parameter to the named plugin through the broker as a
        /// forward-message-invocation command. It returns true once the request completes without
        /// throwing, and the response is not read. A missing plugin name or notification id returns
        /// false without logging.
        /// </summary>
        public async Task<bool> ForwardClickEventToPluginAsync(DesktopResult result, string notificationId)
        {
            var wasSuccessful = false;
            try
            {
                if (result != null && !String.IsNullOrWhiteSpace(result.EventPlugin) && !String.IsNullOrWhiteSpace(notificationId))
                {
                    // The payload carries only the click parameter, under arguments. The
                    // notification id is used only in the precondition and the error log.
                    var payload = Evritra.Modern.CoreTypes.Utilities.Serializer.Serialize(new Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Commands.NotificationInvokedDetailsRequest { arguments = result.EventParamForPlugin });

                    var requestDetails = new ContractRequest
                    {
                        PluginName = result.EventPlugin,
                        Name = Evritra.Modern.CoreTypes.Contracts.Messaging.v2.ContractConstants.Get.ContractName,
                        Command = new ContractCommandRequest
                        {
                            Name = Evritra.Modern.CoreTypes.Contracts.Messaging.v2.ContractConstants.Get.CommandNameForwardMessageInvocation,
                            Parameter = payload,
                            RequestType = string.Empty
                        }
                    };

                    var agent = new BrokerRequestAgent();
                    // The 10-second token bounds the broker call. A timeout or broker failure that
                    // throws is caught below and leaves the result false.
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                    {
                        await agent.MakeRequestAsync(requestDetails, null, cts.Token);
                    }
                    wasSuccessful = true;
                }
            }
            catch (Exception e)
            {
                Logger.Log(e, $"ForwardClickEventToPluginAsync: error invoking plugin {result?.EventPlugin} with param {result?.EventParamForPlugin} for notification ID {notificationId}");
            }
            return wasSuccessful;
        }
    }
}
