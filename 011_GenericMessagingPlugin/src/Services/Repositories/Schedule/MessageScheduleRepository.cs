/*
 * Public schedule repository that forwards calls to the single MessageScheduleTable instance and
 * makes sure the table exists by calling its CreateTable during construction. Only GetSchedule
 * adds behaviour of its own: it skips empty IDs and turns failures into an empty list.
 */
using System;
using System.Collections.Generic;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.Schedule
{    
    /// <summary>
    /// Message schedule information to datastore
    /// </summary>
    public class MessageScheduleRepository : IMessageScheduleAgent
    {
        private SQLite.MessageScheduleTable _messageScheduleTable;

        /// <summary>
        /// Data access to schedule repository.
        /// </summary>
        public MessageScheduleRepository()
        {
            Initialize();
        }

        /// <summary>
        /// Initial connection to database and create table if not already
        /// </summary>
        private void Initialize()
        {
            //Created table if not already created.
            _messageScheduleTable = SQLite.MessageScheduleTable.GetInstance();
            // CreateTable rethrows its errors, so a database failure here makes the constructor
            // throw.
            _messageScheduleTable.CreateTable();
            Logger.Log(Logger.LogSeverity.Debug, "MessageScheduleRepository : Action history has sucessfully initialized.");
        }


        public bool AddToSchedule(Guid messageId, DateTime scheduledDateTime)
        {
            // The table's AddToSchedule returns false for an empty Guid, for any error, and also
            // after updating an existing schedule.
            return _messageScheduleTable.AddToSchedule(messageId, scheduledDateTime);
        }

        public bool RemoveFromSchedule(Guid messageId)
        {
            return _messageScheduleTable.RemoveFromSchedule(messageId);
        }

        public bool RemoveFromSchedule(int key)
        {
            return _messageScheduleTable.RemoveFromSchedule(key);
        }

        public IEnumerable<ScheduledItem> GetAllScheduled()
        {
            // No catch here: GetAllScheduled logs and rethrows, so failures reach this method's
            // caller.
            return _messageScheduleTable.GetAllScheduled();
        }

        public IEnumerable<ScheduledItem> GetSchedule(Guid messageId)
        {
            IEnumerable<ScheduledItem> transactionItems = new List<ScheduledItem>();
            try
            {
                // An empty Guid returns the empty list without querying.
                if (messageId != Guid.Empty)
                {
                    transactionItems = _messageScheduleTable.GetSchedule(messageId);
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so callers cannot tell a failure from having no schedule.
                Logger.Log(ex, "MessageScheduleRepository : History not retrived by GetHistory.");
            }
            return transactionItems;
        }
    }
}
