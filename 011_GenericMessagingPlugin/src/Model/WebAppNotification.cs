using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using GenericMessagingPlugin.Services.Repositories.NotificationCenter;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Toast = GenericMessagingPlugin.Services.Repositories.NotificationCenter.Toast;

namespace GenericMessagingPlugin.Model
{
    /// <summary>
    /// This class is what the Web-App will expect to receive via a GetNotifications call.
    /// Translation of messages to notification-center format happens here.
    /// </summary>
    public class WebAppNotification : Serialization<WebAppNotification>
    {
        /// <summary>
        /// Private, so instances come only from FromMessage.
        /// </summary>
        private WebAppNotification(int? id,
            Guid messageId,
            string title,
            string content,
            string initiative,
            long timestamp,
            bool read,
            string launch)
        {
            this.Id = id;
            this.MessageId = messageId;
            this.Title = title;
            this.Content = content;
            this.Initiative = initiative;
            this.Timestamp = timestamp;
            this.Read = read;
            this.Launch = launch;
        }

        /// <summary>
        /// Local key only; it is never sent, and FromMessage leaves it null.
        /// </summary>
        [JsonIgnore]
        public int? Id { get; set; }

        /// <summary>
        /// Used as the external id, for lack of a better name.
        /// Passed in the Notification title, so that the Web-App
        /// can paste it back to us as a dismiss call.
        /// </summary>
        [JsonProperty("id")]
        public Guid MessageId { get; set; }

        /// <summary>
        /// Typical title of a toast.
        /// </summary>
        [JsonProperty("title")]
        public string Title { get; set; }

        /// <summary>
        /// Typical main-route of a toast.
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("initiative")]
        public string Initiative { get; set; }

        /// <summary>
        /// Seconds since epoch time.
        /// </summary>
        [JsonProperty("timestamp")]
        public long Timestamp { get; set; }

        [JsonProperty("read")]
        public bool Read { get; set; }

        [JsonProperty("actions")]
        public string Launch { get; set; }

        /// <summary>
        /// Launch holds the JSON built by SetLaunch, a map from "action" to a type and a param, or
        /// null (no actions).
        /// </summary>
        public static AddNotificationRequest FromWebAppNotification(WebAppNotification request)
        {
            return new AddNotificationRequest
            {
                Id = request.MessageId,
                Title = request.Title,
                Content = request.Content,
                Initiative = request.Initiative,
                Actions = request.Launch == null ? null : JsonConvert.DeserializeObject<Dictionary<string, WebAppNotificationAction>>(request.Launch)
            };
        }

        public static AddNotificationRequest FromMessageToAddNotificationRequest(Message message)
        {
            var notification = FromMessage(message);
            return FromWebAppNotification(notification);
        }

	    /// <summary>
	    /// TemplateData must be toast XML; XmlSerializer throws if it cannot be parsed.
	    /// </summary>
	    public static WebAppNotification FromMessage(Message message)
	    {
		    var templateDataXml = GetTemplateDataXml(message.TemplateData);
		    // The first text is the title; it is null when the binding has no texts.
		    var title = templateDataXml.Visual.Binding.Texts.FirstOrDefault();
            // With fewer than two texts, the body comes from the group's subgroup text instead.
            var content = templateDataXml.Visual.Binding.Texts.Count >= 2
			    ? templateDataXml.Visual.Binding.Texts.ElementAt(1)
			    : templateDataXml.Visual.Binding.Group.SubGroup.Text;

            // The time of conversion in seconds, not taken from any of the message's dates.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		    var launch = SetLaunch(templateDataXml);

		    // New notifications start unread and without a local id.
		    return new WebAppNotification(default(int?),
			    message.Id,
			    title,
			    content,
			    message.Initiative,
			    timestamp,
			    false,
			    launch);
	    }

		private static string SetLaunch(Toast templateData)
		{
			// Both parts are needed; if either is blank, no actions are sent.
			if (string.IsNullOrWhiteSpace(templateData.Launch) || string.IsNullOrWhiteSpace(templateData.ActivationType))
			{
				return null;
			}

			// The following magic is required to transform the templatedata object (say EvritraId protocol.)
			// into json.  The outer object (serialized with the name 'action') is required by the Web-App
			// and is in effect the 'action' part (the rest being the 'param').
			var activation = new { action = new { type = templateData.ActivationType, param = templateData.Launch } };
			// For example, type "protocol" and param "x" give
			// {"action":{"type":"protocol","param":"x"}}.
			return JsonConvert.SerializeObject(activation);
		}

		private static Toast GetTemplateDataXml(string xml)
        {
            var serializer = new XmlSerializer(typeof(Toast));
            using (var reader = new System.IO.StringReader(xml))
            {
                return (Toast) serializer.Deserialize(reader);
            }
        }
	}
}
