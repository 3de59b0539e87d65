/*
 * Keeps the notification center's stored notifications: it adds them from contract requests or
 * messages, marks them read, deletes them, lists and counts them, and runs a daily clean-up and
 * metrics pass. Both AddNotification overloads go through TryAddNotification. That method asks
 * NotificationCenterSettings whether the notification is allowed, stores it through the
 * repository, refreshes badges and fires a "new" event to the web app. Each change to stored state
 * (add, read, delete, expiry) is followed by a badge update. Metrics are sent per added
 * notification when a hypothesis group enables them, and daily in batches when the settings enable
 * that.
 */
using GenericMessagingAddin.Model;
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services.Badge;
using GenericMessagingAddin.Services.Repositories.NotificationCenter;
using GenericMessagingAddin.Services.Repositories.Resources;
using GenericMessagingPlugin.Services.Transform;
using GenericMessagingAddin.Shared;
using GenericMessagingAddin.Shared.Telemetry;
using GenericMessagingAddin.Shared.Telemetry.NotificationCenter;
using GenericMessagingAddin.Utilities;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static GenericMessagingAddin.Constants;

namespace GenericMessagingAddin.Services.NotificationCenter
{
    /// <summary>
    /// Process-wide singleton: every caller reached through GetInstance shares one agent and its
    /// one repository instance.
    /// </summary>
    public class NotificationCenterAgent
    {
        /// <summary>
        /// Lazy&lt;T&gt; builds the agent on the first GetInstance call, and with its default
        /// thread-safety mode builds it only once even under concurrent first calls.
        /// </summary>
        private static readonly Lazy<NotificationCenterAgent> Instance = new Lazy<NotificationCenterAgent>(() => new NotificationCenterAgent());
        private readonly WebAppNotificationRepository _webAppNotificationRepository;

        private NotificationCenterAgent()
        {
            _webAppNotificationRepository = new WebAppNotificationRepository();
        }

        public static NotificationCenterAgent GetInstance()
        {
            return Instance.Value;
        }
        
        /// <summary>
        /// Returns true only when the settings filter allowed the notification and the repository
        /// stored it. Exceptions from conversion or storage are logged and then rethrown to the
        /// caller.
        /// </summary>
        public bool AddNotification(AddNotificationRequest notificationRequest)
        {
            try
            {
                var webAppNotification = WebAppNotification.FromAddNotificationRequest(notificationRequest);
                LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)}: Try to add notification: {webAppNotification.ToIntentedJson()}");

                var result = TryAddNotification(webAppNotification);
                if (result)
                {
                    // The task is discarded, so the returned result doesn't wait for the message
                    // lookup that supplies the app id for the metric.
                    _ = FindMessageAndSendAddActionMetrics(notificationRequest.Id, webAppNotification.Title, webAppNotification.Initiative, "Added by Contract directly");
                }

                return result;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)} : Fail to add notification, ErrMsg:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Same add flow for a Message. The reason string is carried into the add-action metric,
        /// and nothing is returned, so callers can't tell a filtered add from a stored one.
        /// </summary>
        public void AddNotification(Message message, string reason)
        {
            try
            {
                var webAppNotification = WebAppNotification.FromMessage(message);
                LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)}: Try to add notification: {webAppNotification.ToIntentedJson()}");

                if (TryAddNotification(webAppNotification))
                {
                    // The request time is the current UTC tick count written as a decimal string.
                    SendAddActionMetrics(message.Association, message.Id.ToString(), message.Title, message.Initiative, DateTime.UtcNow.Ticks.ToString(), reason);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)} : Fail to add notification, ErrMsg:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// First resolves the message's stored resources against the current machine information,
        /// then adds. Unlike the other overloads, exceptions inside the try are logged and not
        /// rethrown.
        /// </summary>
        public void AddNotificationWithoutSubstitution(Message message, string reason)
        {
            LogUtil.Logger.Warn($"{nameof(NotificationCenterAgent)}: Resolving resources to add notification");

            try
            {
                var machineInformation = MachineInformationAgent.GetInstance().GetSystemInformation();
                MessageResourceRepository messageResourceRepository = new MessageResourceRepository();
                // When ResolveResource returns false, the add is skipped and only a warning is
                // logged.
                if (MessageResourceModifier.ResolveResource(messageResourceRepository.GetResource(message.Id), message, machineInformation))
                {
                    AddNotification(message, reason);
                }
                else
                {
                    LogUtil.Logger.Warn($"{nameof(NotificationCenterAgent)}: Resources cannot be resolved to add notification");
                }
            }
            catch (Exception e)
            {
                // message?.Id keeps this log line from throwing when message is null.
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)}: Exception resolving resources to add notification messageid: {message?.Id}. ErrMsg: {e.Message}");
            }
        }

        /// <summary>
        /// Badges are refreshed only when the repository call returns without throwing. Errors are
        /// logged, not rethrown.
        /// </summary>
        public void SetNotificationToRead(IEnumerable<Guid> messageIds)
        {
            try
            {
                _webAppNotificationRepository.SetNotificationToRead(messageIds);
                BadgeService.GetInstance().UpdateBadges();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)} : Fail to set read notification, ErrMsg:" + ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as SetNotificationToRead: delete, then refresh badges, and log any
        /// exception instead of rethrowing it.
        /// </summary>
        public void DeleteNotifications(IEnumerable<Guid> messageids)
        {
            try
            {
                _webAppNotificationRepository.DeleteNotifications(messageids);
                BadgeService.GetInstance().UpdateBadges();
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)} : Failure to delete notifications, ErrMsg:" + ex.Message);
            }
        }

        /// <summary>
        /// The category maps to the repository's read filter: Unread gives false (unread only) and
        /// any other category gives null (no filter). For example, All returns both read and unread
        /// notifications.
        /// </summary>
        public IEnumerable<WebAppNotificationRequest> GetNotifications(GetNotificationCategory category)
        {
            bool? read = null;
            if (category == GetNotificationCategory.Unread)
            {
                read = false;
            }
            var webAppNotifications = _webAppNotificationRepository.GetNotification(read);
            return GetWebAppNotificationRequests(webAppNotifications);
        }

        /// <summary>
        /// Uses the same category mapping as GetNotifications, but the count is computed by the
        /// repository instead of by enumerating the results.
        /// </summary>
        public int GetNotificationsCount(GetNotificationCategory category)
        {
            bool? read = null;
            if (category == GetNotificationCategory.Unread)
            {
                read = false;
            }
            return _webAppNotificationRepository.GetNotificationCount(read);
        }

        /// <summary>
        /// Daily job. When the notification center is applicable, expired notifications are removed
        /// first and metrics are sent only if enabled in settings. Otherwise the badges are
        /// cleared.
        /// </summary>
        public async Task ManageDailyEvent()
        {
            if (NotificationCenterSettings.Instance.IsNotificationCenterApplicable())
            {
                RemoveExpiredNotifications();

                if (NotificationCenterSettings.Instance.IsSendDailyStatisticsMetricsEnabled)
                {
                    await SendNotificationsMetrics();
                }
            }
            else
            {
                await BadgeService.GetInstance().ClearBadges();
            }
        }

        /// <summary>
        /// There are three outcomes: the filter refuses, the repository refuses, or the
        /// notification is stored. Only the last refreshes badges, pushes a one-item New event to
        /// the web app and returns true.
        /// </summary>
        private bool TryAddNotification(WebAppNotification notification)
        {
            if (NotificationCenterSettings.Instance.IsAllowAddNotification(notification))
            {
                if (_webAppNotificationRepository.AddNotification(notification))
                {
                    BadgeService.GetInstance().UpdateBadges();
                    var list = new List<WebAppNotification> { notification };
                    DispatchNotificationToWebApp(list, Constants.WebAppNotificationCenterEvent.New);
                    LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : Notification successfully added! Message id: {notification.MessageId}");
                    return true;
                }
                else
                {
                    LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : add notification to db failed, Message id: {notification.MessageId}");
                }
            }
            else
            {
                LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : IsAllowAddNotification false, Message id: {notification.MessageId}");
            }

            return false;
        }

        /// <summary>
        /// A missing hypothesis value counts as "false". A value that bool.Parse can't read, such
        /// as "yes", throws, is logged and yields false, while "True" yields true.
        /// </summary>
        private bool NeedSendAddActionMetrics()
        {
            try
            {
                return bool.Parse(new DeviceFilterHelper().GetHypothesisGroup("NotificationCenterAddActionMectricsControl") ?? "false");
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"{nameof(NeedSendAddActionMetrics)} failed, error: {e.Message}");
            }
            return false;
        }

        /// <summary>
        /// Loads the message only to get its Association as the app id. Title and initiative come
        /// from the caller, and no metric is sent when the message isn't found.
        /// </summary>
        private async Task FindMessageAndSendAddActionMetrics(Guid messageId, string messageTitle, string initiative, string reason)
        {
            Message message = await MessagingEngine.GetInstance().GetMessageAsync(messageId);
            if (message != null)
            {
                SendAddActionMetrics(message.Association, message.Id.ToString(), messageTitle, initiative, DateTime.UtcNow.Ticks.ToString(), reason);
            }
        }

        /// <summary>
        /// The event is logged only when the hypothesis gate is on and the factory returns a
        /// non-null event.
        /// </summary>
        private void SendAddActionMetrics(string appId, string messageId, string messageTitle, string initiative, string requestTime, string reason)
        {
            if (!NeedSendAddActionMetrics())
            {
                return;
            }

            var @event = EventFactory.CreateSaveNewNotificationEvent(appId, messageId, initiative, requestTime, messageTitle, reason);
            if (@event != null)
            {
                EventLogger.GetInstance().Log(@event);
            }
        }

        /// <summary>
        /// Select is deferred, so the Launch JSON is deserialized again each time the result is
        /// enumerated. A null Launch gives null Actions rather than an empty dictionary.
        /// </summary>
        private IEnumerable<WebAppNotificationRequest> GetWebAppNotificationRequests(IEnumerable<WebAppNotification> webAppNotifications)
        {
            return webAppNotifications.Select(x => new WebAppNotificationRequest
            {
                Id = x.MessageId,
                Title = x.Title,
                Content = x.Content,
                Initiative = x.Initiative,
                Timestamp = x.Timestamp,
                Read = x.Read,
                Actions = x.Launch == null ? null : JsonConvert.DeserializeObject<Dictionary<string, WebAppNotificationAction>>(x.Launch)
            });
        }

        /// <summary>
        /// Badges are refreshed and an OutOfDate event is pushed only when the repository reports
        /// that the delete succeeded. Exceptions are logged, not rethrown.
        /// </summary>
        private void RemoveExpiredNotifications()
        {
            try
            {
                LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : Removing expired notifications");

                var notifications = _webAppNotificationRepository.GetExpiredNotification();
                if (notifications.Any())
                {
                    LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : Found [{notifications.Count()}] notifications expired to delete");
                    if (_webAppNotificationRepository.DeleteNotifications(notifications.Select(x => x.MessageId)))
                    {
                        BadgeService.GetInstance().UpdateBadges();
                        DispatchNotificationToWebApp(notifications, Constants.WebAppNotificationCenterEvent.OutOfDate);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error($"{nameof(NotificationCenterAgent)} : Fail to remove expired notification, ErrMsg:" + ex.Message);
            }
        }

        private void DispatchNotificationToWebApp(IEnumerable<WebAppNotification> webAppNotifications, Constants.WebAppNotificationCenterEvent webAppNotificationCenterEvent)
        {
            LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)}: Calling UI event, event:{webAppNotificationCenterEvent}");
            // An empty sequence fires no event, so the web app never receives an empty list.
            if (!webAppNotifications.Any())
            {
                LogUtil.Logger.Warn("Skip DispatchNotificationToWebApp since parameter is null");
                return;
            }

            var eventString = webAppNotificationCenterEvent.ToString();
            // Lowers only the first letter of the enum name: for example, OutOfDate becomes
            // "outOfDate" and New becomes "new".
            var eventStringToLower = char.ToLower(eventString[0]) + eventString.Substring(1);
            var webAppNotificationRequests = GetWebAppNotificationRequests(webAppNotifications);
            // The anonymous type serializes to {"eventType": ..., "webAppNotificationRequests":
            // [...]}, which is sent as the payload of the "NotificationCenter" custom event.
            var webAppEventModel = new { eventType = eventStringToLower, webAppNotificationRequests };
            CustomEventHelper.FireCustomEvent("NotificationCenter", JsonConvert.SerializeObject(webAppEventModel));
        }

        /// <summary>
        /// Reads all notifications, read and unread, once, then sends the count event and
        /// afterwards the detail batches, one after the other.
        /// </summary>
        private async Task SendNotificationsMetrics()
        {
            LogUtil.Logger.Info($"{nameof(NotificationCenterAgent)} : Generate notification metrics");

            IEnumerable<WebAppNotificationRequest> notifications = GetNotifications(GetNotificationCategory.All);

            await SendNotificationsCountMetrics(notifications);
            await SendNotificationsDetailMetrics(notifications);
        }

        private async Task SendNotificationsCountMetrics(IEnumerable<WebAppNotificationRequest> notifications)
        {
            // Read is derived rather than counted: for example, 5 notifications with 2 unread give
            // read = 3.
            int total = notifications.Count();
            int unread = notifications.Count(x => !x.Read);
            int read = total - unread;

            NotificationCenterEvent notificationCenterEvent = EventFactory.CreateNotificationsCountEvent(total, unread, read);

            await EventLogger.GetInstance().Log(notificationCenterEvent);
        }

        /// <summary>
        /// Sends detail metrics in batches of DailyStatisticsMetricsBatchSize, pausing 500 ms
        /// between batches but not after the last one. For example, 45 notifications with size 20
        /// go out as 20, 20 and 5, with two pauses.
        /// </summary>
        private async Task SendNotificationsDetailMetrics(IEnumerable<WebAppNotificationRequest> notifications)
        {
            if (notifications == null || !notifications.Any())
            {
                LogUtil.Logger.Info("Skip SendNotificationsDetailMetrics since no notifications");
                return;
            }

            int batchSize = NotificationCenterSettings.Instance.DailyStatisticsMetricsBatchSize;

            bool finished;
            do
            {
                var batchItems = notifications.Take(batchSize);
                BatchSendNotificationsDetailMetrics(batchItems);
                // The remaining items become the sequence for the next loop, and the loop ends
                // once nothing is left after skipping.
                notifications = notifications.Skip(batchSize);

                finished = !notifications.Any();
                if (!finished)
                {
                    await Task.Delay(500);
                }
            }
            while (!finished);
        }

        /// <summary>
        /// Builds one batch payload with one item per notification and hands it to the event
        /// logger. Failures are logged, not rethrown.
        /// </summary>
        private void BatchSendNotificationsDetailMetrics(IEnumerable<WebAppNotificationRequest> items)
        {
            const string AppKey = "YOUR_METRICS_APP_KEY";
            try
            {
                BatchMetricsEventPayload batchEvent = new BatchMetricsEventPayload { AppKey = AppKey, AppName = "GenericMessagingAddin", AppVersion = Constants.AddinVersion, EventDate = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:sszzz") };

                var events = new List<BatchMetricsEventItem>();
                foreach (var x in items)
                {
                    events.Add(new BatchMetricsEventItem
                    {
                        EventType = 0,
                        EventName = "NotificationsDetailAction",
                        EventDate = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                        EData = new NotificationsDetail
                        {
                            Id = x.Id.ToString(),
                            Title = x.Title,
                            Initiative = x.Initiative,
                            Time = (new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero)).AddSeconds(x.Timestamp).ToString("yyyy-MM-ddTHH:mm:sszzz"),
                            Read = x.Read
                        }
                    });
                }
                batchEvent.EventData = events.ToArray();

                EventLogger.GetInstance().LogBatchMetrics(batchEvent);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error($"Exception while {nameof(BatchSendNotificationsDetailMetrics)}. ErrMsg: {e.Message}");
            }
        }
    }
}
