/*
 * Records scheduled times for messages, each with a session id text, in a shared SQLite table, and
 * reads them back as PromotionalMessageScheduledItem values. Entries can be removed by message id
 * or by an int key, and both overloads go straight to the table. GetSchedule is the only method
 * that guards its input and catches errors. It returns an empty list when the id is Guid.Empty or
 * the lookup fails.
 */
using GenericMessagingAddin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities;
using System;
using System.Collections.Generic;

namespace GenericMessagingAddin.Services.Repositories.Schedule
{
    public class NoRequestedMessageScheduleRepository : INoRequestedMessageScheduleAgent
    {
        private NoRequestedMessageScheduleTable _messageScheduleTable = null;

        public NoRequestedMessageScheduleRepository()
        {
            Initialize();
        }

        /// <summary>
        /// The scheduled time and session id text are passed to the table as they are, with no
        /// checks here.
        /// </summary>
        public bool AddToSchedule(Guid messageId, DateTime scheduledDateTime, string sessionIdText)
        {
            return _messageScheduleTable.AddToSchedule(messageId, scheduledDateTime, sessionIdText);
        }

        public bool RemoveFromSchedule(Guid messageId)
        {
            return _messageScheduleTable.RemoveFromSchedule(messageId);
        }

        /// <summary>
        /// This overload takes an int key rather than a message id, and the table decides which
        /// entry it selects.
        /// </summary>
        public bool RemoveFromSchedule(int key)
        {
            return _messageScheduleTable.RemoveFromSchedule(key);
        }

        public IEnumerable<PromotionalMessageScheduledItem> GetAllScheduled()
        {
            return _messageScheduleTable.GetAllScheduled();
        }

        /// <summary>
        /// Always returns a list, never null: it is empty for Guid.Empty, for no matches, or when
        /// the table throws.
        /// </summary>
        public IEnumerable<PromotionalMessageScheduledItem> GetSchedule(Guid messageId)
        {
            IEnumerable<PromotionalMessageScheduledItem> infoList = new List<PromotionalMessageScheduledItem>();

            try
            {
                // Guid.Empty skips the table query entirely, so it returns an empty list and not
                // an error.
                if (messageId != Guid.Empty)
                {
                    infoList = _messageScheduleTable.GetSchedule(messageId);
                }
            }
            catch(Exception e)
            {
                LogUtil.Logger.Error("NoRequestedMessageScheduleRepository : History not retrived by GetHistory. ErrMsg:" + e.Message);
            }

            return infoList;
        }


        #region Private Method

        private void Initialize()
        {
            // The table object is shared through GetInstance, and CreateTable runs each time a
            // repository is constructed, before any scheduling call.
            _messageScheduleTable = NoRequestedMessageScheduleTable.GetInstance();
            _messageScheduleTable.CreateTable();

            LogUtil.Logger.Info("NoRequestedMessageScheduleRepository : Action history has sucessfully initialized.");
        }

        #endregion
    }
}
