using Evritra.VantageService.Utilities.SerializeUtil;
using GenericMessagingAddin.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.PayloadTypes.NotificationCenterContract
{
    /// <summary>Get-Notifications: the notifications themselves or their count, of all or of the unread ones.</summary>
    public sealed class GetNotificationRequest : Serialization<GetNotificationRequest>
    {
        [JsonProperty(@"Type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GetNotificationType? Type { get; set; }

        [JsonProperty(@"Category")]
        [JsonConverter(typeof(StringEnumConverter))]
        public GetNotificationCategory? Category { get; set; }
    }

    /// <summary>Read-Notifications and Delete-Notifications: the ids of the notifications.</summary>
    public class NotificationIdsRequest<T> : Serialization<T> where T : NotificationIdsRequest<T>
    {
        [JsonProperty(@"MessageIds")]
        public string[] MessageIds { get; set; }

        /// <summary>The request from its JSON, or null when the payload is no such JSON.</summary>
        public static T FromString(string payload)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(payload);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public sealed class ReadNotificationRequest : NotificationIdsRequest<ReadNotificationRequest>
    {
    }

    public sealed class DeleteNotificationRequest : NotificationIdsRequest<DeleteNotificationRequest>
    {
    }

    /// <summary>A notification as the web app reads it.</summary>
    public sealed class WebAppNotificationRequest
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("initiative")]
        public string Initiative { get; set; }

        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        [JsonProperty("read")]
        public bool Read { get; set; }

        [JsonProperty("actions")]
        public Dictionary<string, WebAppNotificationAction> Actions { get; set; }
    }
}
