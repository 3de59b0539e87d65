/*
 * Defines the metric shapes and turns each one into a JSON line in the log. EventFactory builds a
 * MessagingEvent from a fixed event name and a set of named fields. EventLogger.Log serializes it
 * at once and returns a completed task, so awaiting it adds no delay. Batch payloads take the same
 * path through LogBatchMetrics.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evritra.Modern.Utilities.Services.Logging;
using Newtonsoft.Json;

namespace GenericMessagingPlugin.Shared.Telemetry
{
    /// <summary>A messaging metric: its name and its fields.</summary>
    public class MessagingEvent
    {
        public string EventName { get; set; }

        /// <summary>
        /// Starts as an empty dictionary, so the factory methods can add fields without creating it
        /// first.
        /// </summary>
        public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// One entry of a batch; EventDate is a string, so its format is set by whoever fills it.
    /// </summary>
    public class BatchMetricsEventItem
    {
        public EventFactory.Constants.EventType EventType { get; set; }
        public string EventName { get; set; }
        public string EventDate { get; set; }
        /// <summary>
        /// Typed as object, so JsonConvert writes whatever runtime value is put here.
        /// </summary>
        public object EData { get; set; }
    }

    public class BatchMetricsEventPayload
    {
        public string AppKey { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string EventDate { get; set; }
        public BatchMetricsEventItem[] EventData { get; set; }
    }

    /// <summary>
    /// Records the messaging metrics. No metrics service is reached from here: each metric is
    /// written as JSON to the log.
    /// </summary>
    public class EventLogger
    {
        private static readonly EventLogger Instance = new EventLogger();

        public static EventLogger GetInstance() => Instance;

        public void StartThread()
        {
        }

        public Task Log(MessagingEvent messagingEvent)
        {
            // A MessagingEvent comes out as one line such as Metric:
            // {"EventName":"Message-Clicked","Data":{"AppId":...}}, with null fields written as
            // null.
            Logger.Log(Logger.LogSeverity.Info, "Metric: " + JsonConvert.SerializeObject(messagingEvent));
            return Task.CompletedTask;
        }

        public void LogBatchMetrics(BatchMetricsEventPayload payload)
        {
            Logger.Log(Logger.LogSeverity.Info, "Batch metrics: " + JsonConvert.SerializeObject(payload));
        }
    }

    public static class EventFactory
    {
        public static class Constants
        {
            public enum EventType
            {
                MessageAction
            }

            public enum ActionType
            {
                /// <summary>
                /// Several members differ only in case, such as QUEUED and Queued; ToString keeps
                /// each member's exact spelling, so they reach the ActionType field as different
                /// strings.
                /// </summary>
                QUEUED,
                FILTERED,
                QUEUEDERROR,
                FILTEREDBYEVAL,
                RECEIVE,
                EXCEPTION,
                Ignore,
                MessageFilteredByEngine,
                Displayed,
                DeviceBlocked,
                Queued,
                Pull,
                QueuedError,
                NotApplicable,
                AudienceTestDismissed
            }
        }

        /// <summary>
        /// Optional arguments that are left out are still added to Data, with a null value.
        /// </summary>
        public static MessagingEvent CreateMessageActionEvent(string appId, string messageId, string messageName, string source, string sessionId,
            Constants.ActionType actionType, string reason = null, string reasonDescription = null, string extraInfo = null)
        {
            // Produces the event named Message-Action with nine fields, ActionType holding the
            // enum member's name.
            return Create("Message-Action", ("AppId", appId), ("MessageId", messageId), ("MessageName", messageName), ("Source", source),
                ("SessionId", sessionId), ("ActionType", actionType.ToString()), ("Reason", reason), ("ReasonDescription", reasonDescription), ("ExtraInfo", extraInfo));
        }

        public static MessagingEvent CreateMessageClickedEvent(string appId, string messageId, string messageName, string sessionId, string actionId)
        {
            return Create("Message-Clicked", ("AppId", appId), ("MessageId", messageId), ("MessageName", messageName), ("SessionId", sessionId), ("ActionId", actionId));
        }

        public static MessagingEvent CreateCriticalPopupClickedEvent(string appId, string messageId, string messageName, string sessionId, string actionId)
        {
            return Create("CriticalPopup-Clicked", ("AppId", appId), ("MessageId", messageId), ("MessageName", messageName), ("SessionId", sessionId), ("ActionId", actionId));
        }

        /// <summary>
        /// Built directly rather than through Create, as a NotificationCenterEvent; the three
        /// counts are formatted with int.ToString and are not checked against each other.
        /// </summary>
        public static GenericMessagingAddin.Shared.Telemetry.NotificationCenter.NotificationCenterEvent CreateNotificationsCountEvent(int total, int unread, int read)
        {
            var messagingEvent = new GenericMessagingAddin.Shared.Telemetry.NotificationCenter.NotificationCenterEvent { EventName = "NotificationsCount" };
            messagingEvent.Data["Total"] = total.ToString();
            messagingEvent.Data["Unread"] = unread.ToString();
            messagingEvent.Data["Read"] = read.ToString();
            return messagingEvent;
        }

        public static MessagingEvent CreateSaveNewNotificationEvent(string appId, string messageId, string initiative, string requestTime, string messageName, string reason)
        {
            return Create("NotificationCenter-Add", ("AppId", appId), ("MessageId", messageId), ("Initiative", initiative), ("RequestTime", requestTime),
                ("MessageName", messageName), ("Reason", reason));
        }

        /// <summary>
        /// Fields are written in order through the indexer, so a repeated key keeps its last value:
        /// Create("X", ("A","1"), ("A","2")) gives Data A = 2.
        /// </summary>
        private static MessagingEvent Create(string name, params (string Key, string Value)[] fields)
        {
            var messagingEvent = new MessagingEvent { EventName = name };
            foreach (var field in fields)
            {
                messagingEvent.Data[field.Key] = field.Value;
            }
            return messagingEvent;
        }
    }
}
