/*
 * Owns the MessageHistory SQLite table, an append-only log in which each row records that a
 * message underwent a TransactionType action at a given time. Like the schedule table, it is a
 * lazily created single instance that builds SQL and runs it through MessagingDatabase. AddRecord
 * writes rows using the time from the supplied TransactionItem, and RecordTransaction writes rows
 * stamped with the current local time. Both store the action as its numeric value and its name.
 * Every read converts rows back to TransactionItem through GetTableInfo, logging and rethrowing
 * any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Evritra.Modern.Utilities.Services.Logging;
using GenericMessagingPlugin.Services.Repositories.Transaction;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
    /// <summary>
    /// Repository for history to database access
    /// </summary>
    internal class MessageTransactionTable
    {
        /// <summary>
        /// Only CreateTable uses this constant; every other query names MessageHistory literally.
        /// </summary>
        private const string TABLENAME = "MessageHistory";

        /// <summary>
        /// Created once, on the first GetInstance call, by the default thread-safe mode of
        /// Lazy&lt;T&gt;.
        /// </summary>
        private static readonly Lazy<MessageTransactionTable> Instance 
            = new Lazy<MessageTransactionTable>(() => new MessageTransactionTable());

        /// <summary>
        /// Returns the single instance of MessageTransactionTable
        /// </summary>
        /// <returns></returns>
        public static MessageTransactionTable GetInstance()
        {
            return Instance.Value;
        }
        /// <summary>
        /// private constuctor for singleton 
        /// </summary>
        private MessageTransactionTable()
        {
        }
        /// <summary>
        /// Create table in the database if not already present.
        /// </summary>
        /// <returns> Returns true if a new table created else false.</returns>
        public bool CreateTable()
        {
            try
            {
                // Logged and rethrown, so the caller sees any failure to check or create the
                // table.
                return CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while creating table.");
                throw ex;
            }
        }

        /// <summary>
        /// Create table in the database if not already present.
        /// </summary>
        /// <param name="tableName">Name of the table to be created.</param>
        /// <returns> Returns true if a new table created else false.</returns>
        private bool CreateTable(string tableName)
        {
            bool status;

            if (!MessagingDatabase.GetInstance().IsTableExists(tableName))
            {
                // ActionTypeID holds the enum's numeric value and ActionType its member name, so
                // queries can filter on either; Occurance holds the formatted time as TEXT.
                using (var cmd = new SQLiteCommand("CREATE TABLE " + tableName + "(" +
                                                      "ID Integer PRIMARY KEY AUTOINCREMENT," +
                                                      "MessageID TEXT," +
                                                      "ActionTypeID INT, " +
                                                      "ActionType VARCHAR(20), " +
                                                      "Occurance TEXT" +
                                                      ")"))
                {


                    MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                    Logger.Log(Logger.LogSeverity.Debug, "MessageTransactionTable : " + tableName + " successfully created.");

                    status = true;

                }
            }
            else
            {
                // Returns true here as well, so the result is true whether the table was created
                // or already present.
                return true;
            }

            return status;
        }

        #region functions required to old history logic - start
        /// <summary>
        /// Add transaction record to database.
        /// </summary>
        /// <param name="record">Record containing information about the transaction.</param>
        /// <returns></returns>
        public bool AddRecord(TransactionItem record)
        {
            try
            {
                // An empty MessageId writes nothing and returns false.
                if (record.MessageId != Guid.Empty)
                {                    
                    var occurance = record.Occurance;
                    var id = record.MessageId;

                    // ToString("d") gives the enum's numeric value as text and ToString("g") its
                    // name, so a member whose value is 3 is stored as 3 plus its name. A value
                    // outside the Int16 range makes Convert.ToInt16 throw OverflowException, which
                    // the catch below turns into false.
                    var actionTypeId = Convert.ToInt16(record.Type.ToString("d"));
                    var actionType = record.Type.ToString("g");
                    // Seconds precision and no time zone, the same format RecordTransaction uses,
                    // so stored times compare consistently.
                    var occuranceTimeText = occurance.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    using (var cmd = new SQLiteCommand(@"INSERT INTO MessageHistory (MessageID,ActionTypeID,ActionType,Occurance) " +
                                                       "values(@messageId,@actionTypeId,@actionType,@occuranceTimeText)"))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@messageId", id.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@actionTypeId", actionTypeId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@actionType", actionType));
                        cmd.Parameters.Add(new SQLiteParameter("@occuranceTimeText", occuranceTimeText));

                        MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                        return true;
                    }

                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, is logged and reported as false.
                Logger.Log(ex, "MessageTransactionTable : Exception while inserting record.");
                return false;
            }
        }

        /// <summary>
        /// Helper method to get list of transaction items from DataTable.
        /// </summary>
        /// <param name="messageHistory"></param>
        /// <returns></returns>
        private List<TransactionItem> GetTableInfo(DataTable messageHistory)
        {
            var transactionItems = new List<TransactionItem>();
            if(messageHistory.Rows.Count > 0)
            {
                foreach (DataRow dr in messageHistory.Rows)
                {
                    // This is an unboxing cast, so it succeeds only when the column value comes
                    // back boxed as the enum or its underlying integer type; any other boxed type
                    // throws InvalidCastException.
                    TransactionType type = (TransactionType)dr["ActionTypeID"];
                    Guid messageId = new Guid(Convert.ToString(dr["MessageID"]));
                    // Parses the stored Occurance text back to a DateTime; the row's ID column is
                    // not carried into the TransactionItem.
                    DateTime occurance = Convert.ToDateTime(dr["Occurance"]);

                    // Constructor order is type, id, time.
                    TransactionItem transactionItem = new TransactionItem(type, messageId, occurance);
                    transactionItems.Add(transactionItem);
                }
            }

            return transactionItems;
        }

        /// <summary>
        /// Returns all records from database.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetAllHistory()
        {
            try
            {
                using (var cmd = new SQLiteCommand(@"SELECT * FROM MessageHistory"))
                {

                    var messageHistory = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    // Loads the whole table with no ordering clause, so row order is whatever
                    // SQLite returns.
                    return GetTableInfo(messageHistory);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while retriving all history.");
                throw ex;
            }
        }

        /// <summary>
        /// Get message transction history by message id.
        /// </summary>
        /// <param name="messageId">Valid Message Id.</param>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetHistory(Guid messageId)
        {
            try
            {
                // Matches the message ID text ignoring case and returns every action recorded for
                // the message.
                using (var cmd = new SQLiteCommand("SELECT * FROM MessageHistory WHERE MessageID COLLATE nocase = @messageId"))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));

                    var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while retriving history by message id.");
                throw ex;
            }
        }

        /// <summary>
        /// Get message transction history by message id and TransactionType.
        /// </summary>
        /// <param name="messageId">Valid Message Id.</param>
        /// <param name="action">TransactionType.</param>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetHistory(Guid messageId, TransactionType action)
        {
            try
            {
                // Filters on the numeric ActionTypeID, not the name, and both conditions must
                // hold.
                using (var cmd = new SQLiteCommand("SELECT * FROM MessageHistory WHERE ActionTypeID COLLATE nocase = @action AND MessageID COLLATE nocase =@messageId"))
                {
                    // The numeric form, such as 3, matching what AddRecord and RecordTransaction
                    // write into ActionTypeID.
                    cmd.Parameters.Add(new SQLiteParameter("@action", action.ToString("d")));
                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));

                    var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while retriving history by message id and history action.");
                throw ex;
            }
        }

        /// <summary>
        /// Get the lastet displayed history
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetLatestDisplayedFromHistory()
        {
            try
            {
                // ActionType must equal Displayed exactly, including case. The stored times are
                // zero-padded from year to second, so sorting the text in descending order lists
                // the newest first: T09:30:00 sorts below T10:05:00. LIMIT 1 leaves zero or one
                // item.
                using (var cmd = new SQLiteCommand(
                    "SELECT * FROM MessageHistory WHERE ActionType = 'Displayed' ORDER BY Occurance DESC LIMIT 1"
                    ))
                {
                    var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while get latest displayed history.");
                throw ex;
            }
        }
        #endregion functions required to old history logic - end

        /// <summary>
        /// Add transaction record to database.
        /// </summary>
        /// <param name="messageId">message id of MessageItem</param>
        /// <param name="type">TransactionType of the message.</param>
        /// <returns></returns>
        public bool RecordTransaction(Guid messageId, TransactionType type)
        {
            try
            {
                // An empty Guid writes nothing and returns false.
                if (messageId != Guid.Empty)
                {
                    var id = messageId;
                    var actionTypeId = Convert.ToInt16(type.ToString("d"));
                    var actionType = type.ToString("g");                    

                    // adding transaction time here.
                    var transactionTimeText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    using (var cmd = new SQLiteCommand(@"INSERT INTO MessageHistory (MessageID,ActionTypeID,ActionType,Occurance) " +
                                                       "values(@messageId,@actionTypeId,@actionType,@occurance)"))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@messageId", id.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@actionTypeId", actionTypeId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@actionType", actionType));
                        cmd.Parameters.Add(new SQLiteParameter("@occurance", transactionTimeText));

                        MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                        return true;
                    }

                }
                return false;
            }
            catch (Exception ex)
            {
                // Errors, including OverflowException from the Int16 conversion, are logged and
                // returned as false.
                Logger.Log(ex, "MessageTransactionTable : Exception while inserting record.");
                return false;
            }
        }


        /// <summary>
        /// Retrieve History for Category
        /// </summary>
        /// <param name="categoryId"></param>
        /// <param name="type"></param>
        /// <param name="timespanStart"></param>
        /// <param name="timespanEnd"></param>
        /// <returns></returns>
        public IEnumerable<TransactionItem> GetHistoryForCategory(string categoryId, TransactionType type, string timespanStart, string timespanEnd)
        {
            try
            {
                // Joins each history row to MessageInformation on a message ID match that ignores
                // case. It keeps rows whose PreferenceType equals categoryId and whose action name
                // equals type, both ignoring case. SQLite's datetime() normalises both sides of
                // the range test, and BETWEEN includes both ends. A bound that datetime() cannot
                // parse becomes NULL, and then no row matches.
                using (var cmd = new SQLiteCommand(
                        "SELECT * FROM MessageHistory MH " +
                        "JOIN MessageInformation MI on MI.MessageID = MH.MessageID COLLATE nocase " +
                        "WHERE PreferenceType COLLATE nocase = @categoryId " +
                        "AND ActionType COLLATE nocase = @transactionType "+
                        "AND datetime(Occurance) BETWEEN datetime(@timespanStart) " +
                        "AND datetime(@timespanEnd)"
                    ))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@categoryId", categoryId));
                    // The member name, compared with the ActionType column rather than the numeric
                    // ID.
                    cmd.Parameters.Add(new SQLiteParameter("@transactionType", type.ToString("g")));
                    // Bounds are strings passed unchanged to SQLite's datetime(), which accepts
                    // the same yyyy-MM-ddTHH:mm:ss form used for stored times.
                    cmd.Parameters.Add(new SQLiteParameter("@timespanStart", timespanStart));
                    cmd.Parameters.Add(new SQLiteParameter("@timespanEnd", timespanEnd));

                    var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    // SELECT * returns columns from both tables, but GetTableInfo reads only
                    // ActionTypeID, MessageID and Occurance.
                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageTransactionTable : Exception while retriving history by category.");
                throw ex;
            }
        }
    }
}
