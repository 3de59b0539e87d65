using System;
using System.Collections.Generic;
using System.Linq;

namespace GenericMessagingPlugin.Services.Repositories
{
	/// <summary>
	/// Schedule agent for the no requested messages schedule repository.
	/// </summary>
	public interface INoRequestedMessageScheduleAgent
	{
		/// <summary>
		/// Adds the message id with scheduled date time to no requested message database.
		/// </summary>
		/// <param name="messageId">The unique guid identification for special message to be added into schedule repository.</param>
		/// <param name="scheduledDateTime">The datetime to be scheduled.</param>
        /// <param name="sessionIdText">The session id string.</param>
		/// <returns>The true value when success insert a record.</returns>
        bool AddToSchedule(Guid messageId, DateTime scheduledDateTime, string sessionIdText);

		/// <summary>
		/// Removes the scheduled message from no requested message schedule repository.
		/// </summary>
		/// <param name="messageId">The unique guid identification for special message to be removed into schedule repository.</param>
		/// <returns>The true value when success remove a scheduled message.</returns>
        bool RemoveFromSchedule(Guid messageId);

        /// <summary>
        /// Removes the scheduled message from no requested message schedule repository.
        /// </summary>
        /// <param name="key">The primary key.</param>
        /// <returns>The true value when success remove a scheduled message.</returns>
        bool RemoveFromSchedule(int key);

        /// <summary>
        /// Gets all scheduled messages from no-requested repository.
        /// </summary>
        /// <returns>NoRequestedMessageScheduledItem List.</returns>
        IEnumerable<NoRequestedMessageScheduledItem> GetAllScheduled();

        /// <summary>
        /// Gets the schedule repository of a message id.
        /// </summary>
        /// <param name="messageId">The unique identification for the message id.</param>
        /// <returns>NoRequestedMessageScheduledItem List.</returns>
        IEnumerable<NoRequestedMessageScheduledItem> GetSchedule(Guid messageId);
	}
}
