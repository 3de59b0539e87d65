using System;

namespace GenericMessagingPlugin.Services.Repositories
{
    /// <summary>
    /// Immutable value. A default instance has Key 0, Guid.Empty and DateTime.MinValue for both
    /// times.
    /// </summary>
    public struct ScheduledItem
    {
        public ScheduledItem(int key, Guid messageId, DateTime requested, DateTime scheduled)
        {
            this.Key = key;
            this.MessageId = messageId;
            this.Requested = requested;
            this.Scheduled = scheduled;
        }

        /// <summary>
        /// Key of pending notification
        /// </summary>
        public int Key { get; }

        /// <summary>
        /// ID of the message being displayed
        /// </summary>
        public Guid MessageId { get; }

        /// <summary>
        /// DateTime at which notification was requested for processing
        /// </summary>
        public DateTime Requested { get; }

        /// <summary>
        /// DateTime by which notification was actually scheduled
        /// </summary>
        public DateTime Scheduled { get; }

    }

    /// <summary>
    /// Same fields as ScheduledItem plus SessionId. It is a class with no shared base, so it can be
    /// null, compares by reference and cannot be used where a ScheduledItem is expected.
    /// </summary>
    public class NoRequestedMessageScheduledItem
    {
        public NoRequestedMessageScheduledItem(int key, Guid messageId, DateTime requested, DateTime scheduled, string sessionId)
        {
            this.Key = key;
            this.MessageId = messageId;
            this.Requested = requested;
            this.Scheduled = scheduled;
            this.SessionId = sessionId;
        }

        /// <summary>
        /// Key of pending notification
        /// </summary>
        public int Key { get; }

        /// <summary>
        /// ID of the message being displayed
        /// </summary>
        public Guid MessageId { get; }

        /// <summary>
        /// DateTime at which notification was requested for processing
        /// </summary>
        public DateTime Requested { get; }

        /// <summary>
        /// DateTime by which notification was actually scheduled
        /// </summary>
        public DateTime Scheduled { get; }

        /// <summary>
        /// Stored as given. It may be null or empty.
        /// </summary>
        public string SessionId { get; }

    }
}
