using System;
using System.Collections.Generic;

namespace GenericMessagingPlugin.Services.Repositories
{
	/// <summary>
	/// The interface to interact with the schedule data such as add, get, remove
	/// from repository.
	/// </summary>
	public interface IMessageScheduleAgent
	{
		/// <summary>
		/// Adds the message id with scheduled date time to database.
		/// </summary>
		/// <param name="messageId">The unique guid identification for special message to be added into schedule repository.</param>
		/// <param name="scheduledDateTime">The datetime to be scheduled.</param>
		/// <returns>The true value when success insert a record.</returns>
		bool AddToSchedule(Guid messageId, DateTime scheduledDateTime);

		/// <summary>
		/// Removes the scheduled message from repository.
		/// </summary>
		/// <param name="messageId">The unique identification for messages.</param>
		/// <returns>The true value when success remove a scheduled message.</returns>
		bool RemoveFromSchedule(Guid messageId);

        /// <summary>
        /// Removes the scheduled message from repository.
        /// </summary>
        /// <param name="key">The primary key.</param>
        /// <returns>The true value when success remove a scheduled message.</returns>
        bool RemoveFromSchedule(int key);

        /// <summary>
        /// Gets all scheduled from repository.
        /// </summary>
        /// <returns>ScheduledItem List.</returns>
        IEnumerable<ScheduledItem> GetAllScheduled();

		/// <summary>
		/// Gets the schedule repository of a message id.
		/// </summary>
		/// <param name="messageId">The unique identification for the message id.</param>
		/// <returns>ScheduledItem List.</returns>
		IEnumerable<ScheduledItem> GetSchedule(Guid messageId);
	}
}
