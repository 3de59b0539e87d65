/*
 * Shows one message through the matching display agent and records what happened to it as
 * transactions. A single lazily built instance gets the popup and toast agents, plus the
 * transaction and schedule agents, in its constructor. DisplayItemAsync checks the message, skips
 * CMS messages while offline, removes the message from both schedules, sends toasts to the Windows
 * notification agent and desktop or SLRecs messages to the popup agent, and records Error,
 * Displayed, Clicked or Closed from the returned DisplayResult. Before a toast is shown, its
 * template XML is rewritten so that background-activated elements carry an
 * activationType=background flag. The _isUiDisplayed flag is shared with the SLRecs responder
 * through GetUiDisplayedStatus.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using GenericMessagingPlugin.Visualization.Popup;
using GenericMessagingPlugin.Visualization.WindowsNotifications;
using GenericMessagingPlugin.Services.Repositories;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using Evritra.Modern.Utilities.Services.Logging;
using System.Linq;

namespace GenericMessagingPlugin.Services.Notify
{
    public class MultiNotificationAgent
    {
        private DesktopPopupAgent _desktopPopupAgent;
        private WindowsNotificationAgent _windowsNotificationAgent;
        private readonly IMessageTransactionAgent _transactionAgent;
        private readonly IMessageScheduleAgent _scheduleAgent;
        private readonly INoRequestedMessageScheduleAgent _noRequestedMessageScheduleAgent;

        /// <summary>
        /// Nullable flag the SLRecs responder reads through GetUiDisplayedStatus. It is set to true
        /// only while an slrecsvariation popup is being handled, and set back to false when
        /// DisplayItemAsync reaches its end; the two early returns leave it as it was.
        /// </summary>
        private bool? _isUiDisplayed = false;

        /// <summary>
        /// Returns the one shared instance. The first call runs the private constructor, which
        /// resolves agents from the IoC container, so their registrations must exist before then.
        /// </summary>
        public static MultiNotificationAgent GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Lazy&lt;T&gt; with its default thread-safety mode runs the factory only once, even when
        /// several threads make the first call together.
        /// </summary>
        private static readonly Lazy<MultiNotificationAgent> Instance
            = new Lazy<MultiNotificationAgent>(() => new MultiNotificationAgent());



        private MultiNotificationAgent()
        {
            Evritra.Modern.Utilities.Patterns.Ioc.InstanceContainer ioc
                = Evritra.Modern.Utilities.Patterns.Ioc.InstanceContainer.GetInstance();

            _desktopPopupAgent = DesktopPopupAgent.GetInstance();
            _windowsNotificationAgent = WindowsNotificationAgent.GetInstance();

            _transactionAgent = ioc.Resolve<IMessageTransactionAgent>();
            _scheduleAgent = ioc.Resolve<IMessageScheduleAgent>();

            _noRequestedMessageScheduleAgent = ioc.Resolve<INoRequestedMessageScheduleAgent>();
        }

        /// <summary>
        /// Displays the given message and handles any display errors.
        /// </summary>
        /// <param name="message">The message to display.</param>
        /// <returns>A task indicating the message being displayed has closed.</returns>
        public async Task<DisplayResult> DisplayItemAsync(Model.Message message, CancellationToken cancelToken)
        {
            // Unknown is the result for a null message or a null Id; that path logs and returns
            // without touching schedules or transactions.
            DisplayResult result = DisplayResult.Unknown;
            if (message == null || message.Id == null)
            {
                Logger.Log(Logger.LogSeverity.Error, "DisplayItemAsync: Unable to get ID as message or message information is null");
                return result;
            }

            var messageId = message.Id;
            try
            {
                // A message counts as CMS when its Id is found in the engine's CmsMessagesList or
                // when the engine's IsCMSMessage flag is true. A null list counts as not found,
                // because null == true is false.
                var isCMS = MessagingEngine.GetInstance().CmsMessagesList?.Where(x => x.Id == message.Id).Any() == true
                            || MessagingEngine.GetInstance().IsCMSMessage == true;
                var networkAgent = new GenericMessagingPlugin.Services.Network.NetworkAgent();
                if (isCMS && !networkAgent.CheckInternetConnectivity())
                {
                    // Offline CMS messages end here with Error, before schedule removal, so they
                    // stay scheduled and get no Error transaction.
                    result = DisplayResult.Error;
                    Logger.Log(Logger.LogSeverity.Error, "DisplayItemAsync: Message is a CMS message and no Internet is available.Skipping displaying of message");

                    if (global::SLRecs.SLRecsSettingsAgent.GetInstance().IsSLRecsMessage(message.Id))
                    {
                        // A failure while reporting the UI error is only logged, so the Error
                        // result is still returned.
                        try
                        {
                            global::SLRecs.SLRecsNotificationResponder sLRecsNotificationResponder = new global::SLRecs.SLRecsNotificationResponder();
                            sLRecsNotificationResponder.ReceiveNotification("UIDisplayError", "uidisplayerror");
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(ex, "Exception while sending UI error status to companion app plugin");
                        }
                    }


                    return result;
                }

                // Removal happens before the type check and the display call, so a message leaves
                // both schedules even when display then fails or its type is unsupported.
                _scheduleAgent.RemoveFromSchedule(messageId);
                _noRequestedMessageScheduleAgent.RemoveFromSchedule(messageId);

                // Type names are matched case-insensitively; a null MessageType throws here and
                // lands in the catch block as Error.
                if (message.MessageType.Equals("WindowsToastMessage", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Adding activationType=background in the translet file for background type toasts so that message is intercepted and not displayed
                    AjustBackgroundMessage(ref message);
                    result = await _windowsNotificationAgent.DisplayMessageAsync(message, cancelToken);
                }
                else if (message.MessageType.Equals("DesktopMessage", StringComparison.InvariantCultureIgnoreCase) 
                    || message.MessageType.Equals("SLRecsMessage", StringComparison.InvariantCultureIgnoreCase))
                {
                    // TemplateName is lowercased before the check, so "SLRecsVariation" in any
                    // casing takes the SLRecs path; a null TemplateName throws and ends as Error.
                    if(message.TemplateName.ToLower().Contains("slrecsvariation"))
                    {
                        // Hooks GetUiDisplayedStatus into the SLRecs responder so that it can read
                        // _isUiDisplayed while this popup is being shown.
                        global::SLRecs.SLRecsRequestResponder.GetInstance().UIDispayedHandle += GetUiDisplayedStatus;
                        
                        _isUiDisplayed = true;

                        // The queue flags on PluginLifetimeManager are set before the popup is
                        // awaited, and this class never clears them.
                        Shared.PluginLifetimeManager.HasSLRecsPopupInQueue = true;

                        Logger.Log(Logger.LogSeverity.Info, "MultiNotificationAgent: Desktop popup in queue: Set HasSLRecsPopupInQueue to true.");
                        result = await _desktopPopupAgent.DisplayMessageAsync(message, cancelToken);
                    }
                    else
                    {
                        Shared.PluginLifetimeManager.HasDesktopPopupInQueue = true;
                        Logger.Log(Logger.LogSeverity.Info, "MultiNotificationAgent: Desktop popup in queue: Set HasDesktopPopupInQueue to true.");
                        result = await _desktopPopupAgent.DisplayMessageAsync(message, cancelToken);
                    }
                }
                else
                {
                    // Any other message type gets Error, which the code after this branch records
                    // as an Error transaction.
                    Logger.Log(Logger.LogSeverity.Error, $"Failed to display message: {messageId} since unsupported message type: {message.MessageType}");
                    result = DisplayResult.Error;
                }

                // The time should be recorded for the three conditions.
                if (result == DisplayResult.Error)
                {
                    // The error time is recorded.
                    _transactionAgent.RecordTransaction(messageId, TransactionType.Error);
                }
                else if (result != DisplayResult.Invalid && result != DisplayResult.Unknown)
                {
                    // The displayed time is recorded.
                    _transactionAgent.RecordTransaction(messageId, TransactionType.Displayed);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from any step, including the display agents, become Error here. This
                // path records no Error transaction, because the recording code sits inside the
                // try block.
                result = DisplayResult.Error;
                Logger.Log(ex, $"MultiNotifiAgent: Exception displaying notification {messageId}");
            }

            // Click and dismiss outcomes are recorded after the Displayed record. A clicked
            // message therefore gets Displayed followed by Clicked, and a dismissed one gets
            // Displayed followed by Closed.
            if (result == DisplayResult.DisplayedAndClicked)
            {
                _transactionAgent.RecordTransaction(messageId, TransactionType.Clicked);
            }
            else if (result == DisplayResult.DisplayedAndDismissed)
            {
                _transactionAgent.RecordTransaction(messageId, TransactionType.Closed);
            }

            // Reset on every path that reaches here, whether the display succeeded or threw.
            _isUiDisplayed = false;
            return result;
        }

        /// <summary>
        /// Modifies the given message so that that that background messages are intercepted without being displayed.
        /// </summary>
        /// <param name="message">The message to be interecpted without being displayed</param>
        private void AjustBackgroundMessage(ref Model.Message message)
        {
            // Maps element names to the attribute that receives the flag: toast elements get it in
            // launch, and action elements get it in arguments.
            var dicWanted = new System.Collections.Generic.Dictionary<string, string>();
            dicWanted.Add("toast", "launch");
            dicWanted.Add("action", "arguments");

            try
            {
                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // Malformed or null TemplateData throws here. The catch logs it, and because
                // TemplateData is only replaced after the walk, the message keeps its original
                // XML.
                doc.LoadXml(message.TemplateData);
                // Walks every top-level node, including any XML declaration; each call then
                // recurses through that node's descendants.
                for (int i = 0; i < doc.ChildNodes.Count; ++i)
                {
                    PaddedBackgroundFlag(doc.ChildNodes[i], dicWanted);
                }

                // InnerXml serializes the edited document back into the template string.
                message.TemplateData = doc.InnerXml;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "AjustBackgroundMessage failed in an unexpected way");
            }
        }

        /// <summary>
        /// Adds activationType="background" to hard coded attributes of toasts and actions that contain different commands
        /// </summary>
        /// <param name="node">The node to test and modify. This will also test and modify all of its children</param>
        /// <param name="dicWanted">List of key value pair to test where the key is the name of the node to test and the value is the name of the attribut to ajust when matching the key</param>
        private void PaddedBackgroundFlag(XmlNode node, System.Collections.Generic.Dictionary<string, string> dicWanted)
        {
            foreach (var key in dicWanted.Keys)
            {
                // Element names are matched case-insensitively against "toast" and "action".
                if (key.Equals(node.Name, StringComparison.OrdinalIgnoreCase))
                {
                    XmlAttribute attActivationType = node.Attributes["activationType"];
                    // Only elements that already declare activationType="background", in any
                    // casing, are changed; all other elements keep their attributes untouched.
                    if (attActivationType != null && "background".Equals(attActivationType.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        XmlAttribute attuWant = node.Attributes[dicWanted[key]];
                        if (attuWant != null)
                        {
                            // The containment check stops repeated runs from appending the flag
                            // twice.
                            if (attuWant.Value.IndexOf("activationType=background", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                // Example: launch="" becomes "activationType=background", while
                                // launch="id=7" becomes "id=7&activationType=background". A
                                // missing attribute is left absent.
                                if (string.IsNullOrEmpty(attuWant.Value))
                                {
                                    attuWant.Value = @"activationType=background";
                                }
                                else
                                {
                                    attuWant.Value += @"&activationType=background";
                                }
                            }
                        }
                    }
                }
            }

            // Children are processed after the node itself, to any depth.
            for (var i = 0; i < node.ChildNodes.Count; ++i)
            {
                PaddedBackgroundFlag(node.ChildNodes[i], dicWanted);
            }
        }

        /// <summary>
        /// Handler given to the SLRecs responder; it returns the current value of the flag.
        /// </summary>
        private bool? GetUiDisplayedStatus()
        {
            return _isUiDisplayed;
        }
    }
}
