using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Schedule
{
    /// <summary>
    /// A repository agent that help keep track of scheduled messages. 
    /// </summary>
    public interface IMessageScheduleAgent
    {
        /// <summary>
        /// Adds and replaces the message schedule.
        /// </summary>
        /// <param name="messageId">The messageId to schedule for a display date and time.</param>
        /// <param name="scheduledDateTime">The intended date and time for the message to be scheduled</param>
        /// <returns></returns>
        bool AddToSchedule(Guid messageId, DateTime scheduledDateTime);

        /// <summary>
        /// Removes the message from the schedule.
        /// </summary>
        /// <param name="messageId">The messageId to remove from the schedule</param>
        /// <returns></returns>
        bool RemoveFromSchedule(Guid messageId);

        /// <summary>
        /// Removes the message from the schedule.
        /// </summary>
        /// <param name="key">The entry Key to remove from the schedule</param>
        /// <returns></returns>
        bool RemoveFromSchedule(int key);

        /// <summary>
        /// Gets all of the scheduled messages.
        /// </summary>
        /// <returns>An enumerable collection of scheduled messages</returns>
        IEnumerable<ScheduledItem> GetAllScheduled();

        /// <summary>
        /// Gets one schedule by a given message.
        /// </summary>
        /// <param name="messageId">The message to search for</param>
        /// <returns>An enumerable collection of schedules</returns>
        IEnumerable<ScheduledItem> GetSchedule(Guid messageId);
    }

    /// <summary>
    /// Parallels IMessageScheduleAgent, but AddToSchedule also takes a session id text, and the
    /// getters yield PromotionalMessageScheduledItem rather than ScheduledItem. AddToSchedule adds
    /// and replaces, so scheduling a message again changes its date and time rather than adding
    /// another. Entries can be removed by message id or by entry key, which lets a caller drop one
    /// entry it got from GetAllScheduled. GetSchedule returns a collection for a single message, so
    /// callers must handle an empty result when nothing is scheduled.
    /// </summary>
    public interface INoRequestedMessageScheduleAgent
    {
        /// <summary>
        /// Adds and replaces the message schedule.
        /// </summary>
        /// <param name="messageId">The messageId to schedule for a display date and time.</param>
        /// <param name="scheduledDateTime">The intended date and time for the message to be scheduled</param>
        /// <returns></returns>
        bool AddToSchedule(Guid messageId, DateTime scheduledDateTime, String sessionIdText);

        /// <summary>
        /// Removes the message from the schedule.
        /// </summary>
        /// <param name="messageId">The messageId to remove from the schedule</param>
        /// <returns></returns>
        bool RemoveFromSchedule(Guid messageId);

        /// <summary>
        /// Removes the message from the schedule.
        /// </summary>
        /// <param name="key">The entry Key to remove from the schedule</param>
        /// <returns></returns>
        bool RemoveFromSchedule(int key);

        /// <summary>
        /// Gets all of the scheduled messages.
        /// </summary>
        /// <returns>An enumerable collection of scheduled messages</returns>
        IEnumerable<PromotionalMessageScheduledItem> GetAllScheduled();

        /// <summary>
        /// Gets one schedule by a given message.
        /// </summary>
        /// <param name="messageId">The message to search for</param>
        /// <returns>An enumerable collection of schedules</returns>
        IEnumerable<PromotionalMessageScheduledItem> GetSchedule(Guid messageId);
    }

}
