/*
 * Wraps the shared MessageTransactionTable singleton with exception-guarded reads of message
 * transaction history, so callers get an empty list or DateTime.MinValue instead of an exception.
 * The constructor fetches the singleton and creates its table before any query can run. Read
 * methods start from an empty list, skip the table when the key is empty, and log and swallow any
 * failure. RecordTransaction alone passes straight through, so its exceptions reach the caller.
 * Time-window queries turn a TimeSpan into a pair of invariant-culture timestamp strings that are
 * handed to the table.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GenericMessagingPlugin.Services.Repositories.SQLite;
using GenericMessagingPlugin.Services.Repositories.Transaction;
using Evritra.Modern.Utilities.Services.Logging;
using System.Linq;
using System.Globalization;

namespace GenericMessagingPlugin.Services.Repositories
{
    /// <summary>
    /// Implements the Action History on the user device.
    /// </summary>
    public class ActionHistoryRepository: IMessageTransactionAgent
    {
        /// <summary>
        /// Shared table singleton, set once by Initialize and used by every method afterwards.
        /// </summary>
        private MessageTransactionTable _transactionTable;

        public ActionHistoryRepository()
        {
            Initialize();
        }

        private void Initialize()
        {
            // Creating the table here, before any query, means later reads and RecordTransaction
            // need no existence check; Initialize has no try, so any exception here escapes the
            // constructor.
            _transactionTable = MessageTransactionTable.GetInstance();
            _transactionTable.CreateTable();
            Logger.Log(Logger.LogSeverity.Debug, "ActionHistoryRepository : Action history has sucessfully initialized.");
        }
        #region History Manager
        /// <summary>
        /// Given all Transaction history for given category id and transaction type.
        /// </summary>
        /// <param name="categoryId">categoryId</param>
        /// <param name="type">Type of action to query</param>
        /// <param name="timespan">Time span</param>
        /// <returns>List of transaction items</returns>
        public IEnumerable<TransactionItem> GetHistoryForCategory(string categoryId, TransactionType type, TimeSpan timespan)
        {
            // Empty default is returned when categoryId is null or empty or the query throws, so
            // callers can enumerate the result without a null check.
            IEnumerable<TransactionItem> historyItems = new List<TransactionItem>();
            try
            {
                if (!string.IsNullOrEmpty(categoryId))
                {
                    // Both bounds use local time. With Now at 14:30:00 and a two-hour span, start
                    // is 12:30:00 and end is 14:30:00.
                    DateTime startTime = DateTime.Now - timespan;
                    DateTime endTime = DateTime.Now;
                    // The invariant culture and this fixed pattern give the same text whatever the
                    // user's culture, with no fractional seconds and no time zone.
                    string start = startTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    string end = endTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    historyItems = _transactionTable.GetHistoryForCategory(categoryId, type, start, end);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "ActionHistoryRepository : History not retrieved by GetHistory.");
            }
            return historyItems;
        }

        /// <summary>
        /// Latest displayed time.
        /// </summary>
        /// <returns></returns>
        public DateTime GetLatestDisplayedTime()
        {
            try
            {
                // Takes the first row from the table's latest-displayed query. With no rows,
                // ElementAt(0) throws, which is caught below and becomes DateTime.MinValue.
                TransactionItem historyItem = _transactionTable.GetLatestDisplayedFromHistory().ElementAt(0);
                return historyItem.Occurance;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "ActionHistoryRepository : History not retrived by GetLatestDisplayedTime.");
            }
            // MinValue stands for both "nothing displayed yet" and "query failed"; callers cannot
            // tell the two apart.
            return DateTime.MinValue;
        }

        /// <summary>
        /// Fixes the transaction type to Displayed and inherits the empty-list and error handling
        /// of GetHistoryForCategory.
        /// </summary>
        private IEnumerable<TransactionItem> GetDisplayedHistoryForCategory(string categoryId, TimeSpan timespan)
        {
            return GetHistoryForCategory(categoryId, TransactionType.Displayed, timespan);
        }

        /// <summary>
        /// Gets the message's transaction history
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="action">Type of action to query</param>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetHistory(Guid messageId, TransactionType action)
        {
            IEnumerable<TransactionItem> historyItems = new List<TransactionItem>();
            try
            {
                // Guid.Empty is treated as no message and yields the empty list without touching
                // the table.
                if (messageId != Guid.Empty)
                {
                    historyItems = _transactionTable.GetHistory(messageId, action);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "ActionHistoryRepository : History not retrived by GetHistory.");
            }
            return historyItems;
        }

        /// <summary>
        /// GetAllHistory of all messages.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetAllHistory()
        {
            IEnumerable<TransactionItem> historyItems = new List<TransactionItem>();
            try
            {
                // No filter is applied, so this returns whatever the table holds; a failure yields
                // an empty list.
                historyItems = _transactionTable.GetAllHistory();
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "ActionHistoryRepository : History not retrived by GetAllHistory.");
            }
            return historyItems;
        }

        /// <summary>
        /// Gets the message's transaction history
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetHistory(Guid messageId)
        {
            IEnumerable<TransactionItem> historyItems = new List<TransactionItem>();
            try
            {
                if (messageId != Guid.Empty)
                {
                    historyItems = _transactionTable.GetHistory(messageId);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "ActionHistoryRepository : History not retrived by GetHistory.");
            }
            return historyItems;
        }

        /// <summary>
        /// Record the corrosponding transactions in the Transaction table
        /// </summary>
        /// <param name="messageId">ID of the message</param>
        /// <param name="type">Type of transaction</param>
        /// <returns></returns>
        public bool RecordTransaction(Guid messageId, TransactionType type)
        {
            // Unlike the read methods, there is no try/catch here: exceptions from the table
            // propagate, and the bool is the table's own result.
            return _transactionTable.RecordTransaction(messageId, type);
        }
        #endregion
    }
}
