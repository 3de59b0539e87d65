using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Evritra.VantageService.Utilities;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
    /// <summary>
    /// This class defies messages scheduling table 
    /// </summary>
    public class NoRequestedMessageScheduleTable : INoRequestedMessageScheduleAgent
    {
        #region private Local variables

        /// <summary>
        /// The table name.
        /// </summary>
        private const string TABLENAME = "NoRequestedMessageSchedule";
        #endregion

        #region constructors

        /// <summary>
        /// Instance of the <see cref="NoRequestedMessageScheduleTable"/> class.
        /// </summary>
        private static readonly Lazy<NoRequestedMessageScheduleTable> Instance =
            new Lazy<NoRequestedMessageScheduleTable>(() => new NoRequestedMessageScheduleTable());

        #endregion

        #region constructors
        /// <summary>
        /// The constructor initializes the <see cref="NoRequestedMessageScheduleTable"/> instance.
        /// </summary>
        private NoRequestedMessageScheduleTable()
        {
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// Returns the Instance of the <see cref="NoRequestedMessageScheduleTable"/> class.
        /// </summary>
        /// <returns>
        /// The <see cref="NoRequestedMessageScheduleTable"/>.
        /// </returns>
        public static NoRequestedMessageScheduleTable GetInstance()
        {
            // Lazy<T> in its default mode creates the single instance on the first call, once even
            // under concurrent calls.
            return Instance.Value;
        }
        #endregion

        #region INoRequestedMessageScheduleAgent Methods

        /// <summary>
        /// Methos. which may create message schedule table
        /// </summary>
        /// <returns>True task is completed sucessfully,false otherwise</returns>
        public bool CreateTable()
        {
            try
            {
                // Returns false when the table already exists, leaving the table and its rows
                // unchanged.
                return CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MessageScheduleTable : Exception while creating table. ErrMsg:" + ex.Message);
                throw ex;
            }
        }



        /// <summary>
        /// Add record to scheduled messages table with specified message id and scheduling type and datetime.
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="scheduledDateTime">Scheduled time</param>
        /// <param name="sessionIdText">SessionId</param>
        /// <returns>True if sucessfully inserted,False if schedule is not inserted or schedule already exists for specified message id
        /// and time</returns>
        public bool AddToSchedule(Guid messageId, DateTime scheduledDateTime, string sessionIdText)
        {
            try
            {
                // Guid.Empty is refused with false.
                if (messageId != Guid.Empty)
                {
                    // An existing schedule is updated rather than duplicated, so this method never
                    // inserts a second row for a message id that already has one. The update path
                    // falls through to return false, so true means only that a new row was
                    // inserted.
                    if (this.IsScheduleExists(messageId))
                    {
                        // Only Requested and Scheduled are rewritten. sessionIdText is not written
                        // on this path, so the row keeps the session id from its first insert.
                        this.UpdateSchedule(messageId, scheduledDateTime);
                    }
                    else
                    {
                        // Requested is the local time of this call. The invariant pattern makes
                        // the text independent of culture, with second precision; fractional
                        // seconds are dropped. Fixed-width, year-first text sorts as a string in
                        // time order.
                        string currTimeText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        // The pattern ignores DateTime.Kind and writes no offset, so a UTC value
                        // is stored as its UTC clock reading and cannot later be told apart from
                        // local time.
                        string scheduledTimeText = scheduledDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        using (
                            var sqliteCommand =
                                new SQLiteCommand(
                                    "INSERT INTO NoRequestedMessageSchedule (MessageID,Requested,Scheduled,SessionId) values(@messageId,@requestedTimeText,@scheduledTimeText,@SessionIdText)"))
                        {
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@requestedTimeText", currTimeText));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@scheduledTimeText", scheduledTimeText));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@SessionIdText", sessionIdText));

                            MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                            return true;
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MessageScheduleTable : Exception while inserting record. ErrMsg:" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Remove scheduled message from scheduled messages table with specified message id
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <returns>True if sucessfully removed,False if schedule is not deleted or schedule is not exists with specified message id
        /// </returns>
        public bool RemoveFromSchedule(Guid messageId)
        {
            // This overload and the key overload have no try/catch, so database exceptions reach
            // the caller. False is returned for Guid.Empty or when no row exists; the existence
            // check costs an extra query.
            if (messageId != Guid.Empty && IsScheduleExists(messageId))
            {

                using (var sqliteCommand = new SQLiteCommand("DELETE FROM NoRequestedMessageSchedule WHERE MessageID= @messageId"))
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Remove scheduled message from scheduled messages table with specified schedule key.
        /// </summary>
        /// <param name="key">Schedule Key</param>
        /// <returns>True if sucessfully removed,False if history is not deleted.
        /// </returns>
        public bool RemoveFromSchedule(int key)
        {

            // The key is bound as text. SQLite converts it to an integer against the INTEGER
            // PRIMARY KEY column, so "5" matches ID 5. True is returned even when no row has that
            // key.
            using (var sqliteCommand = new SQLiteCommand(string.Format("DELETE FROM {0} WHERE ID=@schedKey", TABLENAME)))
            {
                sqliteCommand.Parameters.Add(new SQLiteParameter("@schedKey", key.ToString()));
                MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                return true;
            }

        }
        /// <summary>
        /// Get all mesage scheduling information history.
        /// </summary>
        /// <returns>
        /// Return NoRequestedMessage enumerator.
        /// </returns>
        public IEnumerable<NoRequestedMessageScheduledItem> GetAllScheduled()
        {
            try
            {
                using (var sqliteCommand = new SQLiteCommand("SELECT * FROM NoRequestedMessageSchedule"))
                {
                    var messageHistory = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    return this.GetTableInfo(messageHistory);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MessageScheduleTable : Exception while retriving all history. ErrMsg:" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Get schedule by message Id
        /// </summary>
        /// <returns>
        /// Return scheduling information for the specified message id
        /// </returns>
        public IEnumerable<NoRequestedMessageScheduledItem> GetSchedule(Guid messageId)
        {
            try
            {
                using (
                    var sqliteCommand =
                        new SQLiteCommand("SELECT * FROM NoRequestedMessageSchedule WHERE MessageID COLLATE nocase = @messageId")
                    )
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    var scheduleMessage = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    return this.GetTableInfo(scheduleMessage);
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("MessageScheduleTable : Exception while retriving history by message id. ErrMsg:" + ex.Message);
                throw ex;
            }
        }
        #endregion

        #region PrivateMethods

        /// <summary>
        /// Create a new table with the specified name.
        /// </summary>
        /// <param name="tableName">
        /// The name to create a table.
        /// </param>
        /// <returns>
        /// Return true if table creation successful; False if table is already created.
        /// </returns>
        private bool CreateTable(string tableName)
        {
            if (!MessagingDatabase.GetInstance().IsTableExists(tableName))
            {
                // Requested and Scheduled are TEXT in the invariant pattern used on write, and
                // GetTableInfo parses them back. AUTOINCREMENT keeps a deleted ID from being
                // reused, so a key passed to RemoveFromSchedule never names a newer row. tableName
                // is concatenated into the SQL and must be a fixed identifier.
                using (var sqliteCommand = new SQLiteCommand("CREATE TABLE " + tableName + "(ID Integer PRIMARY KEY AUTOINCREMENT,MessageID TEXT,Requested TEXT, Scheduled TEXT, SessionId TEXT)"))
                {
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    LogUtil.Logger.Info("MessageScheduleTable : " + tableName + " sucessfully created.");
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Check if schedule exists or not for the specified message id
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <returns>true if schedule exists;false otherwise</returns>
        private bool IsScheduleExists(Guid messageId)
        {
            // MessageID compares without regard to ASCII letter case.
            using (var sqliteCommand = new SQLiteCommand("SELECT * FROM NoRequestedMessageSchedule WHERE MessageID COLLATE nocase = @messageId"))
            {
                sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                var messageSchedule = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);

                if (messageSchedule != null && messageSchedule.Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Update schedule for the specified message id
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="scheduledDateTime">schedule time</param>
        /// <returns>true if updated sucessfully;false otherwise</returns>
        private bool UpdateSchedule(Guid messageId,DateTime scheduledDateTime)
        {
            try
            {
                // Requested is reset to now on every update, so it records the latest
                // AddToSchedule call for the message, not the first.
                using (var sqliteCommand = new SQLiteCommand("UPDATE NoRequestedMessageSchedule SET Requested=@requestedTimeText,Scheduled=@scheduledTimeText WHERE MessageID= @messageId"))
                {
                    string currTimeText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    string scheduledTimeText = scheduledDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@requestedTimeText", currTimeText));
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@scheduledTimeText", scheduledTimeText));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    LogUtil.Logger.Info(string.Format("MessageScheduleTable: Schedule for message {0} has been successfully updated to time: '{1}'",messageId,scheduledTimeText));
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(
                    string.Format("MessageScheduleTable : Exception while updating message {0} schedule. ErrMsg:{1}",messageId,ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Collects the required message scheduling information and creates a list of <see cref="NoRequestedMessageScheduledItem"/>
        /// </summary>
        /// <param name="messageSchedule">The data-table from which to parse the message scheduling information</param>
        /// <returns>A list of <see cref="NoRequestedMessageScheduledItem"/></returns>
        private List<NoRequestedMessageScheduledItem> GetTableInfo(DataTable messageSchedule)
        {
            var messageScheduledList = new List<NoRequestedMessageScheduledItem>();

            // An empty result gives an empty list, never null.
            if (messageSchedule.Rows.Count > 0)
            {
                foreach (DataRow row in messageSchedule.Rows)
                {
                    var key = Convert.ToInt32(row["ID"]);
                    // MessageID holds text written by Guid.ToString(). Text in any other form
                    // throws FormatException, which the public readers log and rethrow.
                    var messageId = new Guid(Convert.ToString(row["MessageID"]));
                    // Convert.ToDateTime parses the stored text under the current culture. The
                    // result has DateTimeKind.Unspecified because no offset was stored.
                    var requestedTime = Convert.ToDateTime(row["Requested"]);
                    var scheduledTime = Convert.ToDateTime(row["Scheduled"]);
                    // A NULL SessionId, as stored for a null sessionIdText, becomes an empty
                    // string through Convert.ToString.
                    var sessionId = Convert.ToString(row["SessionId"]);

                    NoRequestedMessageScheduledItem item = new NoRequestedMessageScheduledItem(key, messageId, requestedTime,scheduledTime,sessionId);
                    messageScheduledList.Add(item);
                }
            }
            return messageScheduledList;
        }
        #endregion
    }
}
