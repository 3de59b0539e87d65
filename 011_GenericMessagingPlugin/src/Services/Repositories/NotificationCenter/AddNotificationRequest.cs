/*
 * Defines the JSON request for adding a notification: id, title, content, initiative and a map of
 * named actions. JsonProperty sets the lower-case field names, and the generic Serialization base
 * supplies conversion for this type.
 */
using GenericMessagingPlugin.Model;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GenericMessagingPlugin.Services.Repositories.NotificationCenter
{
    public class AddNotificationRequest : Serialization<AddNotificationRequest>
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("initiative")]
        public string Initiative { get; set; }

        [JsonProperty("actions")]
        public Dictionary<string, WebAppNotificationAction> Actions { get; set; }
    }
}
