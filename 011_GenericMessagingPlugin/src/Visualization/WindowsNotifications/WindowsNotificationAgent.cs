/*
 * Shows a message as a Windows toast built from its XML template and reports the outcome with
 * telemetry. DisplayMessageAsync validates the template, app user model id and package family
 * name, and clamps the display timespan. It then hands off to ShowModernToastAsync, which maps the
 * toast's completion reason to a DisplayResult. Its finally block logs and sends metrics for every
 * outcome, including early Invalid returns. Dismissed toasts put the message into the notification
 * center, and so do errors where the system reports notifications turned off.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using GenericMessagingPlugin.Model;
using Evritra.Modern.Notifications.Toast;
using Evritra.Modern.Utilities.Services.Logging;
using GenericMessagingPlugin.Services.Notify;
using Evritra.Modern.Notifications.Toast.Templates;
using System.Xml;
using GenericMessagingPlugin.Services.NotificationCenter;
using GenericMessagingPlugin.Shared.Telemetry;
using Windows.UI.Notifications;
using GenericMessagingPlugin.Utilities;

namespace GenericMessagingPlugin.Visualization.WindowsNotifications
{
    internal class WindowsNotificationAgent : INotificationDisplayAgent
    {
        private static readonly Lazy<WindowsNotificationAgent> Instance = new Lazy<WindowsNotificationAgent>(() => new WindowsNotificationAgent());

        public static WindowsNotificationAgent GetInstance()
        {
            return Instance.Value;
        }

        private WindowsNotificationAgent()
        {
        }

        public async Task<DisplayResult> DisplayMessageAsync(Message message, CancellationToken cancelToken)
        {
            var result = DisplayResult.Unknown; // Initial assumption
            try
            {
                // A null message throws here and is reported as Error by the catch.
                if (String.IsNullOrWhiteSpace(message.TemplateData))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Message {message.Id} has invalid template data");
                    result = DisplayResult.Invalid;
                    return result;
                }

                if (String.IsNullOrWhiteSpace(message.AppUserModelId) || String.IsNullOrWhiteSpace(message.PackageFamilyName))
                {
                    Logger.Log(Logger.LogSeverity.Warning, $"Message {message.Id} has invalid parameters");
                    result = DisplayResult.Invalid;
                    return result;
                }

                // The fallback display length is one day.
                var defaultTimespan = new TimeSpan(1, 0, 0, 0);
                // The timespan must parse as days:hours:minutes:seconds, so "2:3:00:00" is 2 days
                // 3 hours. Values under 10 seconds, such as "0:0:00:05", and values over 31 days
                // fall back to the one-day default.
                if (!TimeSpan.TryParseExact(message.Timespan, "d\\:h\\:mm\\:ss", CultureInfo.InvariantCulture, out TimeSpan messageTimeSpan) || messageTimeSpan.TotalSeconds < 10 || messageTimeSpan.TotalDays > 31)
                {
                    Logger.Log(Logger.LogSeverity.Info, $"Message: {message.Id} has invalid timespan data ({message.Timespan}). Will use default.");
                    messageTimeSpan = defaultTimespan; // Invalid data from server - use default timespan
                }

                var displayResult = await ShowModernToastAsync(message, messageTimeSpan, cancelToken);
                result = displayResult.Result;

            }
            catch (Exception e)
            {
                Logger.Log(e, $"WinNotifyAgent: Exception displaying notification {message?.Id}");
                result = DisplayResult.Error;
            }
            finally
            {
                // This runs after early returns and exceptions too, so each call logs and reports
                // its final result exactly once.
                Logger.Log(Logger.LogSeverity.Info, $"WinNotifyAgent: Message {message?.Id} completed with result {result}");
                SendMessageDisplayMetrics(message, result);
            }
            return result;
        }

        /// <summary>
        /// Only displayed outcomes and Error produce an event; Invalid, Canceled and Unknown send
        /// nothing. For Error, the app's system notification setting is read. When notifications
        /// are disabled for the app or the user, the message is queued in the notification center,
        /// and the event records the setting name as its reason.
        /// </summary>
        private void SendMessageDisplayMetrics(Message message, DisplayResult result)
        {
            MessagingEvent messagingEvent = null;
            switch (result)
            {
                case DisplayResult.Displayed:
                case DisplayResult.DisplayedAndClicked:
                case DisplayResult.DisplayedAndDismissed:
                    messagingEvent = EventFactory.CreateMessageActionEvent(
                        message?.Association, message?.Id.ToString(), message?.Title, message?.SourceType.ToString(), message?.SessionId,
                        EventFactory.Constants.ActionType.Displayed);
                    break;
                case DisplayResult.Error:
                    NotificationSetting notificationSettingFromWindowsStatus = NotificationSettingsHelper.GetSystemNotificationSettings(message.AppUserModelId);
                    string notificationSetting = notificationSettingFromWindowsStatus.ToString();
                    switch (notificationSettingFromWindowsStatus)
                    {
                        // An Enabled setting explains no block, so the reason label is replaced.
                        case NotificationSetting.Enabled:
                            notificationSetting = "Unknow";
                            break;
                        case NotificationSetting.DisabledForApplication:
                        case NotificationSetting.DisabledForUser:
                            NotificationCenterAgent.GetInstance().AddNotification(message);
                            break;
                    }
                    messagingEvent = EventFactory.CreateMessageActionEvent(
                        message?.Association, message?.Id.ToString(), message?.Title, message?.SourceType.ToString(), message?.SessionId,
                        EventFactory.Constants.ActionType.DeviceBlocked, notificationSetting);
                    break;
            }

            if (messagingEvent != null)
            {
                EventLogger.GetInstance().Log(messagingEvent);
            }
        }

        /// <summary>
        /// Args holds the toast's activation arguments and is set only for an activated toast.
        /// </summary>
        private struct ModernDisplayResult
        {
            public string Args { get; set; }
            public DisplayResult Result { get; set; }
        }

        /// <summary>
        /// Cancellation is checked only before the toast is built; after that, the token is passed
        /// to ShowAsync.
        /// </summary>
        private async Task<ModernDisplayResult> ShowModernToastAsync(Message message, TimeSpan timeSpan, CancellationToken cancelToken)
        {
            if (cancelToken.IsCancellationRequested)
            {
                return new ModernDisplayResult { Result = DisplayResult.Canceled };
            }

            var toastContent = new XmlDocument();
            // Malformed XML throws here, and the caller reports it as Error.
            toastContent.LoadXml(message.TemplateData);

            var toastTemplate = new CustomToastXmlTemplate(toastContent);
            // The toast expires at the current time plus the validated timespan.
            var toastConfig = new ModernToast.ToastConfiguration(message.AppUserModelId, DateTimeOffset.Now.Add(timeSpan));

            var toast = new ModernToast(toastTemplate, toastConfig);
            var toastResult = await toast.ShowAsync(cancelToken);

            if (toastResult == null)
            {
                return new ModernDisplayResult { Result = DisplayResult.Error };
            }

            // A toast that was displayed without a response counts as DisplayedAndDismissed. An
            // explicit dismissal counts only as Displayed and is kept in the notification center.
            // Faulted and any unlisted reason give Error.
            switch (toastResult.CompletionReason)
            {
                case ModernToast.ToastResult.ToastCompleteReason.Activated:
                    return new ModernDisplayResult { Result = DisplayResult.DisplayedAndClicked, Args = toastResult.ResultArguments };
                case ModernToast.ToastResult.ToastCompleteReason.Displayed:
                    return new ModernDisplayResult { Result = DisplayResult.DisplayedAndDismissed };
                case ModernToast.ToastResult.ToastCompleteReason.Dismissed:
                    NotificationCenterAgent.GetInstance().AddNotification(message);// Add when dismissed so it's waiting when user opens the notification center.
                    return new ModernDisplayResult { Result = DisplayResult.Displayed };
                case ModernToast.ToastResult.ToastCompleteReason.Faulted:
                    return new ModernDisplayResult { Result = DisplayResult.Error };
            }

            return new ModernDisplayResult { Result = DisplayResult.Error };
        }
    }
}
