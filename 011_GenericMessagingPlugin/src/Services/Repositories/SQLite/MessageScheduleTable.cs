/*
 * Owns the MessageSchedule SQLite table, which holds a row per scheduled message with the time the
 * request was made and the time it is due. A single lazily created instance builds SQL commands
 * and hands each one to MessagingDatabase, which supplies the connection. CreateTable must have
 * run first. AddToSchedule then inserts a row, or rewrites the times of a message that already has
 * one. Both times are stored as invariant-culture text in a fixed yyyy-MM-ddTHH:mm:ss form, and
 * GetTableInfo parses them back into ScheduledItem values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Evritra.Modern.Utilities.Services.Logging;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
    /// <summary>
    /// Repository for history to database access
    /// </summary>
    internal class MessageScheduleTable : IMessageScheduleAgent
    {
        /// <summary>
        /// Only CreateTable and the integer-key delete use this constant; the other queries spell
        /// MessageSchedule literally, so they depend on its value staying the same.
        /// </summary>
        private const string TABLENAME = "MessageSchedule";

        /// <summary>
        /// With default settings Lazy&lt;T&gt; runs the private constructor once, on the first
        /// GetInstance call, even when threads race.
        /// </summary>
        private static readonly Lazy<MessageScheduleTable> Instance
            = new Lazy<MessageScheduleTable>(() => new MessageScheduleTable());

        /// <summary>
        /// Returns the single instance of MessageScheduleTable
        /// </summary>
        /// <returns></returns>
        public static MessageScheduleTable GetInstance()
        {
            return Instance.Value;
        }
        /// <summary>
        /// private constuctor for singleton 
        /// </summary>
        private MessageScheduleTable()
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
                // A failure is logged and rethrown, so MessageScheduleRepository's constructor,
                // which calls this, fails with it.
                return CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageScheduleTable : Exception while creating table.");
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

            // The existence check ignores letter case in the name; an existing table is left as is
            // and false is returned.
            if (!MessagingDatabase.GetInstance().IsTableExists(tableName))
            {
                // ID is assigned by SQLite and becomes the ScheduledItem key; Requested and
                // Scheduled are TEXT columns holding the formatted timestamps written below.
                using (var cmd = new SQLiteCommand("CREATE TABLE " + tableName + "(" +
                                                      "ID Integer PRIMARY KEY AUTOINCREMENT," +
                                                      "MessageID TEXT," +
                                                      "Requested TEXT, " +
                                                      "Scheduled TEXT" +
                                                      ")"))
                {


                    MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                    Logger.Log(Logger.LogSeverity.Debug, "MessageScheduleTable : " + tableName + " successfully created.");

                    status = true;

                }
            }
            else
            {
                return false;
            }

            return status;
        }

        /// <summary>
        /// Add schedule to database.
        /// </summary>
        /// <param name="messageId">message id of MessageItem</param>
        /// <param name="scheduledDateTime">Scheduled time of the message.</param>
        /// <returns></returns>
        public bool AddToSchedule(Guid messageId, DateTime scheduledDateTime)
        {
            try
            {
                // An empty Guid writes nothing and falls through to return false.
                if (messageId != Guid.Empty)
                {
                    Guid id = messageId;                   

                    // Local current time, truncated to whole seconds with no zone: a clock reading
                    // of 14:05:09.750 is stored ending in T14:05:09.
                    string requestedTimeText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    // Used only by the insert branch; UpdateSchedule formats its own copy of both
                    // timestamps.
                    string scheduledTimeText = scheduledDateTime.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    // Upsert step that keeps one row per message when adds go through here.
                    // UpdateSchedule's result is not used, and control then reaches the final
                    // return false. Callers therefore see false for an update even when it
                    // succeeded.
                    if (IsScheduleExists(messageId))
                    {
                        UpdateSchedule(messageId, scheduledDateTime);
                    }
                    else
                    {
                        using (var cmd = new SQLiteCommand(@"INSERT INTO MessageSchedule (MessageID,Requested,Scheduled) " +
                                            "values(@messageId,@requestedTimeText,@scheduledTimeText)"))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@messageId", id.ToString()));
                            cmd.Parameters.Add(new SQLiteParameter("@requestedTimeText", requestedTimeText));
                            cmd.Parameters.Add(new SQLiteParameter("@scheduledTimeText", scheduledTimeText));

                            MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                            return true;
                        }
                    }

                }
                return false;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the existence check, is logged and reported as
                // false rather than thrown.
                Logger.Log(ex, "MessageScheduleTable : Exception while inserting record.");
                return false;
            }
        }

        private bool IsScheduleExists(Guid messageId)
        {
            // COLLATE nocase makes the comparison ignore letter case, so stored IDs in upper or
            // lower case both match the lowercase Guid.ToString() text.
            using (var cmd = new SQLiteCommand("SELECT * FROM MessageSchedule WHERE MessageID COLLATE nocase = @messageId"))
            {
                cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));

                var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                // Any matching row counts; the row contents are not read.
                if ((dt != null) && (dt.Rows.Count > 0))
                {
                    return true;
                }

                return false;
            }
        }

        private bool UpdateSchedule(Guid messageId, DateTime scheduledDateTime)
        {
            try
            {
                // This WHERE has no COLLATE nocase, so it matches only rows whose MessageID text
                // equals the lowercase Guid.ToString() form, which is how this class writes IDs.
                using (var cmd = new SQLiteCommand(@"UPDATE MessageSchedule " +
                                                        "SET Requested=@requestedTimeText," +
                                                        "Scheduled=@scheduledTimeText " +
                                                        "WHERE MessageID= @messageId"))
                {
                    // Requested is reset to now, so after an update it records the latest request
                    // rather than the first.
                    string requestedTimeText = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    string scheduledTimeText = scheduledDateTime.ToString("yyyy-MM-ddTHH:mm:ss",
                        CultureInfo.InvariantCulture);

                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    cmd.Parameters.Add(new SQLiteParameter("@requestedTimeText", requestedTimeText));
                    cmd.Parameters.Add(new SQLiteParameter("@scheduledTimeText", scheduledTimeText));

                    MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                    Logger.Log(Logger.LogSeverity.Debug,
                        $"MessageScheduleTable: Schedule for message {messageId} has been successfully updated to time: '{scheduledTimeText}'");

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and turned into false; AddToSchedule does not use this result.
                Logger.Log(ex, $"MessageScheduleTable : Exception while updating message {messageId} schedule.");
                return false;
            }
        }
        /// <summary>
        /// Remove schedule from the database
        /// </summary>
        /// <param name="messageId">Valid Message Id.</param>
        /// <returns></returns>
        public bool RemoveFromSchedule(Guid messageId)
        {
            // An empty Guid returns false without a query. Otherwise the method returns true
            // whether or not any row matched, and exceptions are not caught here.
            if (messageId != Guid.Empty)
            {
                using (
                    var cmd =
                        new SQLiteCommand("DELETE FROM MessageSchedule WHERE MessageID= @messageId"))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));

                    MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                    return true;
                }
            }
            return false;
        }


        public bool RemoveFromSchedule(int key)
        {
            using (
                var cmd = new SQLiteCommand($"DELETE FROM {TABLENAME} WHERE ID=@schedKey"))
            {
                // The integer key is sent as text. The method returns true as soon as the delete
                // runs, even if no row has that ID.
                cmd.Parameters.Add(new SQLiteParameter("@schedKey", key.ToString()));

                MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);

                return true;
            }
        }

        /// <summary>
        /// Maps every row of a query result to a ScheduledItem in row order; an empty table yields
        /// an empty list.
        /// </summary>
        private List<ScheduledItem> GetTableInfo(DataTable messageSchedule)
        {
            var scheduledItems = new List<ScheduledItem>();
            if (messageSchedule.Rows.Count > 0)
            {
                foreach (DataRow dr in messageSchedule.Rows)
                {
                    int key = Convert.ToInt32(dr["ID"]);
                    // new Guid throws FormatException if the stored text is not a Guid, and
                    // Convert.ToDateTime throws on text it cannot parse; either one aborts the
                    // whole list.
                    Guid messageId = new Guid(Convert.ToString(dr["MessageID"]));
                    DateTime requested = Convert.ToDateTime(dr["Requested"]);
                    DateTime scheduled = Convert.ToDateTime(dr["Scheduled"]);


                    ScheduledItem scheduledItem = new ScheduledItem(key, messageId, requested, scheduled);
                    scheduledItems.Add(scheduledItem);
                }
            }

            return scheduledItems;
        }

        /// <summary>
        /// Returns all scheduled items from database.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<ScheduledItem> GetAllScheduled()
        {
            try
            {
                using (var cmd = new SQLiteCommand(@"SELECT * FROM MessageSchedule"))
                {

                    var messageSchedule = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    // Exceptions are logged and rethrown;
                    // MessageScheduleRepository.GetAllScheduled passes them on to its caller
                    // unchanged.
                    return GetTableInfo(messageSchedule);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageScheduleTable : Exception while retriving all history.");
                throw ex;
            }
        }

        /// <summary>
        /// Get message schedule by message id.
        /// </summary>
        /// <param name="messageId">Valid Message Id.</param>
        /// <returns></returns>
        public IEnumerable<ScheduledItem> GetSchedule(Guid messageId)
        {
            try
            {
                // Usually returns zero or one item, but returns every matching row if a message
                // has several.
                using (var cmd = new SQLiteCommand("SELECT * FROM MessageSchedule WHERE MessageID COLLATE nocase = @messageId"))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));

                    var dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);

                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageScheduleTable : Exception while retriving history by message id.");
                throw ex;
            }
        }
    }
}
