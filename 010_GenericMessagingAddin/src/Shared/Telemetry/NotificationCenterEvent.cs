using GenericMessagingPlugin.Shared.Telemetry;

namespace GenericMessagingAddin.Shared.Telemetry.NotificationCenter
{
    /// <summary>A metric of the notification center.</summary>
    public class NotificationCenterEvent : MessagingEvent
    {
    }

    /// <summary>One notification in the daily notification-center statistics.</summary>
    public class NotificationsDetail
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Initiative { get; set; }
        public string Time { get; set; }
        public bool Read { get; set; }
    }
}
