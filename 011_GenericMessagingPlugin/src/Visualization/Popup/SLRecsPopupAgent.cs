/*
 * Shows SLRecs messages as desktop popups for the notification pipeline. DisplayMessageAsync
 * checks the template data, then runs SLRecsDesktopMessage as a task. That task converts the
 * message into an SLRecsMessage, hands it to the desktop MessageManager, opens the matching window
 * through MessageDisplayViewRunner and blocks until the desktop result arrives. A click whose
 * result names an event plugin is passed to SLRecsNotificationResponder as finish, and the desktop
 * result is then mapped to a DisplayResult. The single lazily created instance holds the
 * SLRecsRegistry and the last page name read from it.
 */
using GenericMessagingPlugin.Model;
using GenericMessagingPlugin.Services.Notify;
using GenericMessagingPlugin.Services.SLRecs;
using Evritra.Messaging.Desktop.Agent;
using Evritra.Messaging.Desktop.Agent.Model;
using Evritra.Messaging.Desktop.Agent.Services;
using Evritra.Modern.CoreTypes.Contracts.Messaging.v2.Delivery;
using Evritra.Modern.Utilities.Services;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;


namespace GenericMessagingPlugin.Visualization.Popup
{
    /// <summary>
    /// SlRecs agent for displaying SLRecs messages
    /// </summary>
    public class SLRecsPopupAgent : INotificationDisplayAgent
    {
        private static readonly Lazy<SLRecsPopupAgent> Instance = new Lazy<SLRecsPopupAgent>(() => new SLRecsPopupAgent());

        private SLRecsRegistry _slRecsRegistry;
        /// <summary>
        /// Each conversion writes this from the registry's GetPageToLoad. SLRecsDesktopMessage
        /// declares its own local of the same name to choose the window.
        /// </summary>
        private string pageName;
        /// <summary>
        /// Get SLRecsAgent instance
        /// </summary>
        /// <returns></returns>
        public static SLRecsPopupAgent GetInstance()
        {
            return Instance.Value;
        }

        private SLRecsPopupAgent()
        {
            _slRecsRegistry = SLRecsRegistry.GetInstance();
        }

        /// <summary>
        /// Attempt to display the provided message and return the result.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="cancelToken"></param>
        public async Task<DisplayResult> DisplayMessageAsync(Model.Message message, CancellationToken cancelToken)
        {
            DisplayResult result = DisplayResult.Unknown;
            try
            {
                // A null message or blank TemplateData returns Invalid without showing anything;
                // the finally block still logs the outcome.
                if (string.IsNullOrWhiteSpace(message?.TemplateData))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Message {message?.Id} has invalid desktop template data");
                    result = DisplayResult.Invalid;
                    return result;
                }

                DesktopResult desktopResult = null;
                desktopResult = await SLRecsDesktopMessage(message, cancelToken).ConfigureAwait(false);

                // The type check also rejects a null result, which leaves the result Unknown.
                if (desktopResult is DesktopResult)
                {
                    if (desktopResult.DesktopDisplayResult == DesktopDisplayResult.DisplayedAndClicked)
                    {
                        // Only a click whose result names an EventPlugin notifies the responder.
                        // The plugin name itself is not passed, only EventParamForPlugin.
                        if (!string.IsNullOrWhiteSpace(desktopResult?.EventPlugin))
                        {
                            SLRecs.SLRecsNotificationResponder slRecsNotificationResponder = new SLRecs.SLRecsNotificationResponder();
                            slRecsNotificationResponder.ReceiveNotification("finish", desktopResult?.EventParamForPlugin);
                        }
                    }

                    result = ConvertDesktopResultToDisplayResult(desktopResult);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one coming out of the awaited display task, becomes
                // Error.
                Logger.Log(ex, $"SLRecsPopupAgent: Exception displaying SLRecs notification {message?.Id}");
                result = DisplayResult.Error;
            }
            finally
            {
                // Runs on every path, including the early Invalid return.
                Logger.Log(Logger.LogSeverity.Debug, $"SLRecsPopupAgent: SLRecs Message {message?.Id} completed with result {result}");
            }

            return result;

        }
        private Task<DesktopResult> SLRecsDesktopMessage(Model.Message message, CancellationToken cancelToken)
        {
            // The token is not passed to StartNew, so cancellation is checked only once, at the
            // start of the task body.
            return Task.Factory.StartNew(() =>
            {
                // A token that is already cancelled yields Canceled before any conversion or
                // window.
                if (cancelToken.IsCancellationRequested)
                {
                    return new DesktopResult { DesktopDisplayResult = DesktopDisplayResult.Canceled };
                }

                // Conversion returns null for an empty id or a failed deserialization. That null
                // is still handed to DisplaySLRecsMessageAsync.
                var slRecsMessage = ConvertMessageToSLRecsDesktopMessage(message);

                // The display task is obtained before ShowMessageWindow is called, and the result
                // is then awaited from that same task.
                var messageTask = Evritra.Messaging.Desktop.Agent.Services.MessageManager.GetInstance().DisplaySLRecsMessageAsync(slRecsMessage, cancelToken);

                MessageDisplayViewRunner messageDisplayViewRunner = MessageDisplayViewRunner.GetInstance();
                var pageName = string.Empty;
                // SLRecsVariation1 opens the two-page window and SLRecsVariation2 the one-page
                // window. Any other template name passes an empty page name.
                if (message.TemplateName == "SLRecsVariation1")
                {
                    pageName = Constants.SLRecsTwoPageWindow;
                }
                else if (message.TemplateName == "SLRecsVariation2")
                {
                    pageName = Constants.SLRecsOnePageWindow;
                }
                messageDisplayViewRunner.ShowMessageWindow(pageName);

                // Wait blocks this task's thread until the desktop result exists. If the display
                // task faults, Wait throws an AggregateException, which reaches
                // DisplayMessageAsync through the await and becomes Error.
                messageTask.Wait();
                return messageTask.Result;

            });
        }

        /// <summary>
        /// Convert the DesktopResult to a DisplayResult
        /// </summary>
        /// <param name="desktopResult"></param>
        /// <returns></returns>
        private DisplayResult ConvertDesktopResultToDisplayResult(DesktopResult desktopResult)
        {
            DisplayResult displayResult = DisplayResult.Unknown;

            // The switch is on a nullable value, so a null desktopResult falls through to default
            // and Unknown.
            switch (desktopResult?.DesktopDisplayResult)
            {
                case DesktopDisplayResult.Canceled:
                    displayResult = DisplayResult.Canceled;
                    break;
                // NoRender is reported as Displayed.
                case DesktopDisplayResult.NoRender:
                    displayResult = DisplayResult.Displayed;
                    break;
                case DesktopDisplayResult.DisplayedAndClicked:
                    displayResult = DisplayResult.DisplayedAndClicked;
                    break;
                case DesktopDisplayResult.DisplayedAndDismissed:
                    displayResult = DisplayResult.DisplayedAndDismissed;
                    break;
                case DesktopDisplayResult.Error:
                    displayResult = DisplayResult.Error;
                    break;
                // Timeout is reported as Invalid, not as Error.
                case DesktopDisplayResult.Timeout:
                    displayResult = DisplayResult.Invalid;
                    break;
                case DesktopDisplayResult.Unknown:
                    displayResult = DisplayResult.Unknown;
                    break;

                default:
                    displayResult = DisplayResult.Unknown;
                    break;
            }

            return displayResult;
        }

        /// <summary>
        ///  Convert the notification message to a DesktopSLRecsMessage class
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private SLRecsMessage ConvertMessageToSLRecsDesktopMessage(Model.Message message)
        {
            // An empty id gives null without reading the template or the registry, so pageName
            // keeps its earlier value.
            if (Guid.Empty == message.Id)
            {
                return null;
            }


            SLRecsMessage msg = null;
            try
            {
                // TemplateData holds the serialized DesktopPopupSLRecsTemplate; a failure to
                // deserialize it lands in the catch.
                DesktopPopupSLRecsTemplate popupTemplate = Serializer.Deserialize<DesktopPopupSLRecsTemplate>(message.TemplateData);
                pageName = _slRecsRegistry.GetPageToLoad();


                // A null template gives null title and pages. Both option lists are created empty
                // and stay empty when a page has no options.
                msg = new SLRecsMessage
                {
                    Id = message.Id,
                    Title = popupTemplate?.TitleBar,
                    PageOne = popupTemplate?.PageOne,
                    PageTwo = popupTemplate?.PageTwo,
                    PageOneOptionList = new List<Option>(),
                    PageTwoOptionList = new List<Option>(),
                    FriendlyName = message.Title,
                    AppId = message.Association
                    
                };

                // Options are copied one by one into new Option objects, keeping only Content,
                // Protocol, SiftEventParam and SiftEventPlugin.
                if (popupTemplate?.PageOne?.OptionList != null)
                {
                    foreach (Option option in popupTemplate?.PageOne?.OptionList)
                    {
                        msg.PageOneOptionList.Add(new Option
                        {
                            Content = option.Content,
                            Protocol = option.Protocol,
                            SiftEventParam = option.SiftEventParam,
                            SiftEventPlugin = option.SiftEventPlugin,
                        });
                    }
                }

                if (popupTemplate?.PageTwo?.OptionList != null)
                {
                    foreach (Option option in popupTemplate?.PageTwo?.OptionList)
                    {
                        msg.PageTwoOptionList.Add(new Option
                        {
                            Content = option.Content,
                            Protocol = option.Protocol,
                            SiftEventParam = option.SiftEventParam,
                            SiftEventPlugin = option.SiftEventPlugin,
                        });
                    }
                }

            }
            catch (Exception e)
            {
                // Every conversion error is also reported to the responder as UIDisplayError.
                Logger.Log(e, "Exception occured in ConvetMessageToSLRecsDesktopMessage");
                var sendLogsMessage = new SLRecs.SLRecsNotificationResponder();
                sendLogsMessage.ReceiveNotification("UIDisplayError", "uidisplayerror");
                Logger.Log(Logger.LogSeverity.Debug, "Sent UI display error to SLRecs API");
            }

            // Returns msg as far as it was built: null if deserialization or construction threw,
            // or with partly filled option lists if a copy loop threw.
            return msg;
        }
    }
}
