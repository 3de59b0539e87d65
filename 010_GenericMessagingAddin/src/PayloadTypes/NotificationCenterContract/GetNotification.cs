/*
 * Options for a notification query: count or content, and all or unread.
 */
namespace GenericMessagingAddin.PayloadTypes.NotificationCenterContract
{
    public enum GetNotificationType
    {
        Count, Content
    }
    public enum GetNotificationCategory
    {
        All, Unread
    }
}
