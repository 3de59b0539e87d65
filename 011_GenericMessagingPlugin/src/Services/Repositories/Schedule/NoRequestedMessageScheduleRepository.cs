/*
 * Public repository for NoRequestedMessage schedules that forwards every call to the
 * NoRequestedMessageScheduleTable instance obtained in Initialize, where that table's CreateTable
 * is also called. Scheduling takes a session ID text as well as the message ID and time, and
 * passes it through unchanged. As in MessageScheduleRepository, only GetSchedule adds logic: empty
 * IDs and failures both yield an empty list. Logging here goes through a different Logger, using
 * its Info and Error calls.
 */
using GenericMessagingPlugin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities.LogUtil;
using System;
using System.Collections.Generic;

namespace GenericMessagingPlugin.Services.Repositories.Schedule
{
    /// <summary>
    /// NoRequestedMessage schedule information to datastore
    /// </summary>
    public class NoRequestedMessageScheduleRepository : INoRequestedMessageScheduleAgent
    {
        private NoRequestedMessageScheduleTable _messageScheduleTable;

        /// <summary>
        /// Data access to schedule repository.
        /// </summary>
        public NoRequestedMessageScheduleRepository()
        {
            Initialize();
        }

        /// <summary>
        /// Initial connection to database and create table if not already
        /// </summary>
        private void Initialize()
        {
            //Created table if not already created.
            _messageScheduleTable = NoRequestedMessageScheduleTable.GetInstance();
            // There is no catch here, so anything CreateTable throws escapes the constructor.
            _messageScheduleTable.CreateTable();
            Logger.Info("NoRequestedMessageScheduleRepository : Action history has sucessfully initialized.");
        }


        public bool AddToSchedule(Guid messageId, DateTime scheduledDateTime, string sessionIdText)
        {
            return _messageScheduleTable.AddToSchedule(messageId, scheduledDateTime, sessionIdText);
        }

        public bool RemoveFromSchedule(Guid messageId)
        {
            return _messageScheduleTable.RemoveFromSchedule(messageId);
        }

        public bool RemoveFromSchedule(int key)
        {
            return _messageScheduleTable.RemoveFromSchedule(key);
        }

        public IEnumerable<NoRequestedMessageScheduledItem> GetAllScheduled()
        {
            return _messageScheduleTable.GetAllScheduled();
        }

        public IEnumerable<NoRequestedMessageScheduledItem> GetSchedule(Guid messageId)
        {
            IEnumerable<NoRequestedMessageScheduledItem> transactionItems = new List<NoRequestedMessageScheduledItem>();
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
                // Only ex.Message is logged, so the stack trace is not recorded, and the caller
                // receives an empty list as if nothing were scheduled.
                Logger.Error("NoRequestedMessageScheduleRepository : History not retrived by GetHistory. ErrMsg:" + ex.Message);
            }
            return transactionItems;
        }
    }
}
