/*
 * Builds the notification entries kept for the web app from three sources: an
 * AddNotificationRequest, a Message whose TemplateData is toast XML, or a stored DataRow. The
 * constructor is private, so these factories are the only way to create one. New entries get a
 * null Id, the current UTC time in Unix seconds, and Read set to false. Launch data is stored as
 * JSON text written under the actions key, and IsExpired ages entries by the timestamp.
 */
using GenericMessagingAddin.PayloadTypes.NotificationCenterContract;
using GenericMessagingAddin.Services.Repositories.NotificationCenter;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace GenericMessagingAddin.Model
{
    public class WebAppNotification : Serialization<WebAppNotification>
    {
        private WebAppNotification(int? id, Guid messageId, string title, string content, string initiative,
            long timestamp, bool read, string launch)
        {
            Id = id;
            MessageId = messageId;
            Title = title;
            Content = content;
            Initiative = initiative;
            Timestamp = timestamp;
            Read = read;
            Launch = launch;
        }

        /// <summary>
        /// Null until the entry comes from a DataRow, and never written to JSON.
        /// </summary>
        [JsonIgnore]
        public int? Id { get; set; }

        [JsonProperty("id")]
        public Guid MessageId { get; set; }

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

        /// <summary>
        /// Holds already-serialized JSON text, so it appears in output as a string rather than a
        /// nested object.
        /// </summary>
        [JsonProperty("actions")]
        public string Launch { get; set; }

        public static WebAppNotification FromAddNotificationRequest(AddNotificationRequest request) =>
            new WebAppNotification(default(int?), request.Id, request.Title, request.Content, request.Initiative,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds(), false, JsonConvert.SerializeObject(request.Actions));

        public static WebAppNotification FromMessage(Message message)
        {
            // Malformed XML makes XmlSerializer throw, and a null TemplateData makes StringReader
            // throw, so nothing is returned in either case.
            var toast = GetTemplateDataXml(message.TemplateData);
            var title = toast.Visual.Binding.Texts.FirstOrDefault();
            // With texts [A, B, C], the title is A and the content is B. With only [A], the
            // content falls back to Group.SubGroup.Text. With no texts, the title is null.
            var content = toast.Visual.Binding.Texts.Count >= 2
                ? toast.Visual.Binding.Texts.ElementAt(1)
                : toast.Visual.Binding.Group.SubGroup.Text;
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new WebAppNotification(default(int?), message.Id, title, content, message.Initiative, timestamp,
                false, SetLaunch(toast));
        }

        public static WebAppNotification FromDataRow(System.Data.DataRow row)
        {
            // Column names must match the table exactly. A DBNull in Id, TimeStamp or Read makes
            // the Convert call throw, and a DBNull MessageID becomes an empty string that the Guid
            // constructor rejects.
            var id = Convert.ToInt32(row["Id"]);
            var messageId = new Guid(Convert.ToString(row["MessageID"]));
            var title = Convert.ToString(row["Title"]);
            var content = Convert.ToString(row["Content"]);
            var initiative = Convert.ToString(row["Initiative"]);
            var timestamp = Convert.ToInt64(row["TimeStamp"]);
            var read = Convert.ToBoolean(row["Read"]);
            var launch = Convert.ToString(row["Launch"]);
            return new WebAppNotification(id, messageId, title, content, initiative, timestamp, read, launch);
        }

        /// <summary>
        /// Expiry needs strictly more than 30 days. A timestamp exactly 30 days old is not expired,
        /// one 30 days and one second old is, and a future timestamp gives a negative difference
        /// and is not expired.
        /// </summary>
        public bool IsExpired()
        {
            long value = Timestamp;
            var date = DateTimeOffset.FromUnixTimeSeconds(value);
            var difference = DateTimeOffset.UtcNow - date;
            return difference.TotalDays > 30;
        }

        /// <summary>
        /// Always returns one "action" of an activation type and the launch string, in the form
        /// Get-Notifications reads back. With no Launch it gives
        /// {"action":{"type":"background","param":"activationType=background"}}. With a Launch but no
        /// ActivationType, the type is inferred from the launch string.
        /// </summary>
        private static string SetLaunch(Toast templateData)
        {
            if (string.IsNullOrWhiteSpace(templateData.Launch))
            {
                return JsonConvert.SerializeObject(
                    new Dictionary<string, WebAppNotificationAction> { { "action", new WebAppNotificationAction { Type = "background", Parameter = "activationType=background" } } });
            }

            if (string.IsNullOrWhiteSpace(templateData.ActivationType))
            {
                return JsonConvert.SerializeObject(
                    new Dictionary<string, WebAppNotificationAction> { { "action", new WebAppNotificationAction { Type = GetLaunchType(templateData.Launch), Parameter = templateData.Launch } } });
            }

            return JsonConvert.SerializeObject(
                new Dictionary<string, WebAppNotificationAction> { { "action", new WebAppNotificationAction { Type = templateData.ActivationType, Parameter = templateData.Launch } } });
        }

        /// <summary>
        /// A launch string that parses as an absolute URI, such as scheme:path, is typed protocol.
        /// Anything else, such as page=home, stays background, as does any case that hits the
        /// catch.
        /// </summary>
        private static string GetLaunchType(string launch)
        {
            var launchType = "background";
            try
            {
                Uri uriResult;
                if (Uri.TryCreate(launch, UriKind.Absolute, out uriResult))
                {
                    launchType = "protocol";
                }
            }
            catch(Exception ex)
            {
                Logger.Info($"Exception while GetLaunchType. ErrMsg: {ex.Message}");
            }

            return launchType;
        }

        private static Toast GetTemplateDataXml(string xml)
        {
            var xmlSerializer = new XmlSerializer(typeof(Toast));
            Toast result;
            using (TextReader reader = new StringReader(xml))
            {
                result = (Toast)xmlSerializer.Deserialize(reader);
            }

            return result;
        }
    }

    /// <summary>
    /// Serializes as an object with type and param keys, which SetLaunch wraps under the action
    /// key.
    /// </summary>
    public class WebAppNotificationAction : Serialization<WebAppNotificationAction>
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("param")]
        public string Parameter { get; set; }
    }
}
