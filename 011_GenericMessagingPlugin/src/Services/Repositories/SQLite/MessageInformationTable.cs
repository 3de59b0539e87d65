/*
 * Stores per-message, per-association settings (friendly name, priority and preference type) in
 * one SQLite table through the shared MessagingDatabase singleton. The class is itself a lazily
 * created singleton, and CreateTable must run before the other methods because none of them
 * creates the table. AddToInformation acts as an upsert: it looks for a row by message id and
 * association, updates it if found and inserts otherwise. Reads map rows to MessageInformationItem
 * objects through GetTableInfo and rethrow after logging, while writes log and report failure as
 * false. Message ids are stored as Guid strings, and all values go in as SQL parameters.
 */
using GenericMessagingPlugin.Services.Repositories.Messages;
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
    internal class MessageInformationTable : IMessageInformationAgent
    {
        /// <summary>
        /// Only CreateTable uses this constant; the queries below spell the table name literally,
        /// so renaming the table means changing both.
        /// </summary>
        private const string TABLENAME = "MessageInformation";

        /// <summary>
        /// Lazy&lt;T&gt; in its default thread-safe mode builds exactly one instance, on the first
        /// GetInstance call.
        /// </summary>
        private static readonly Lazy<MessageInformationTable> Instance = new Lazy<MessageInformationTable>(() => new MessageInformationTable());

        public static MessageInformationTable GetInstance()
        {
            return Instance.Value;
        }

        private MessageInformationTable()
        {
        }

        /// <summary>
        /// Creates the message information table if it does not exist yet.
        /// </summary>
        /// <returns></returns>
        public bool CreateTable()
        {
            try
            {
                return CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                // Logs and rethrows, so a failing create reaches the caller, unlike the write
                // methods, which return false.
                Logger.Log(ex, "MessageInformationTable : Exception while creating table.");
                throw ex;
            }
        }

        private bool CreateTable(string tableName)
        {
            // Returns true only when this call created the table; false means the table already
            // existed, not that creation failed.
            if (!MessagingDatabase.GetInstance().IsTableExists(tableName))
            {
                // The table name is concatenated because SQLite parameters cannot name tables. ID
                // autoincrements, and nothing in the schema makes MessageID plus Association
                // unique, so avoiding duplicate rows rests on AddToInformation checking first.
                // VARCHAR(20) gives text affinity, and SQLite does not enforce the length.
                using (SQLiteCommand cmd = new SQLiteCommand("CREATE TABLE " + tableName + "(ID Integer PRIMARY KEY AUTOINCREMENT," +
                    "MessageID TEXT,Association TEXT,FriendlyName TEXT,PreferenceType TEXT,Priority VARCHAR(20))"))
                {
                    MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);
                }
                Logger.Log(Logger.LogSeverity.Debug, "MessageInformationTable : " + tableName + " successfully created.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks message exits in the database or not
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        private bool IsMessageInformationExists(Guid messageId, string Association)
        {
            // COLLATE nocase makes both comparisons case-insensitive, so a row whose Guid text or
            // association differs only in letter case still counts as present.
            using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM MessageInformation WHERE MessageID COLLATE nocase = @messageId And Association COLLATE nocase = @association"))
            {
                cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                cmd.Parameters.Add(new SQLiteParameter("@association", Association));
                DataTable dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);
                // Any matching row counts as existing, and a null result table is treated as no
                // match.
                if (dt != null && dt.Rows.Count > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Updates message personalization to the table
        /// </summary>
        /// <param name="item">MessageInformationItem</param>
        /// <returns>If update sucess returns true or else returns false</returns>
        private bool UpdateInformation(MessageInformationItem item)
        {
            try
            {
                // An empty association returns false without touching the database; the message id
                // is not checked here because AddToInformation has already checked it.
                if (!string.IsNullOrEmpty(item.Association))
                {
                    string priorityString = item.Priority;
                    // Only PreferenceType and Priority change, so FriendlyName keeps the value
                    // stored by the first insert.
                    using (SQLiteCommand cmd = new SQLiteCommand("UPDATE MessageInformation SET PreferenceType=@prefType,Priority=@priority WHERE MessageID=@messageId AND Association=@association"))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@prefType", item.PreferenceType));
                        cmd.Parameters.Add(new SQLiteParameter("@priority", priorityString));
                        cmd.Parameters.Add(new SQLiteParameter("@messageId", item.MessageId.ToString()));
                        cmd.Parameters.Add(new SQLiteParameter("@association", item.Association));
                        MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);
                        Logger.Log(Logger.LogSeverity.Debug, "MessageInformationTable: Message updated successfully for application :'" + item.Association + "' type: '" + item.PreferenceType + "' ");
                        // True means the statement ran, not that a row changed, because
                        // ExecuteNonQuery's count is ignored.
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageInformationTable : Exception while updating record.");
                return false;
            }
        }

        /// <summary>
        /// Adds message Information to the table.
        /// </summary>
        /// <param name="item">MessageInformationItem</param>
        /// <returns>If insert sucess returns true or else returns false</returns>
        public bool AddToInformation(MessageInformationItem item)
        {
            try
            {
                // Check Whether custom message exist in update the custom message data else insert custom messages
                if (item.MessageId != Guid.Empty && !string.IsNullOrEmpty(item.Association))
                {
                    // Example: adding (id X, "appA") twice inserts a row the first time; the
                    // second call finds that row and updates its preference type and priority
                    // instead of adding a duplicate.
                    if (IsMessageInformationExists(item.MessageId, item.Association))
                    {
                        return UpdateInformation(item);
                    }
                    else
                    {
                        Guid messageId = item.MessageId;
                        string priorityString = item.Priority;
                        using (SQLiteCommand cmd = new SQLiteCommand("INSERT INTO MessageInformation (MessageID,Association,FriendlyName,Priority,PreferenceType) values(@messageId,@association,@friendlyName,@priority,@prefType)"))
                        {
                            cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                            cmd.Parameters.Add(new SQLiteParameter("@association", item.Association));
                            cmd.Parameters.Add(new SQLiteParameter("@friendlyName", item.FriendlyName));
                            cmd.Parameters.Add(new SQLiteParameter("@priority", priorityString));
                            cmd.Parameters.Add(new SQLiteParameter("@prefType", item.PreferenceType));
                            MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);
                        }
                        // Reached only when ExecuteNonQuery returned without throwing; any
                        // database error goes to the catch and becomes false.
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageInformationTable : Exception while inserting record.");
                return false;
            }
        }

        /// <summary>
        /// Returns an empty list for zero rows. Convert.ToString turns a DBNull column into an
        /// empty string, and a MessageID that is not Guid text makes new Guid throw, which the
        /// calling read methods log and rethrow.
        /// </summary>
        private List<MessageInformationItem> GetTableInfo(DataTable messageInformation)
        {
            List<MessageInformationItem> listInfo = new List<MessageInformationItem>();
            if (messageInformation.Rows.Count > 0)
            {
                foreach (DataRow dr in messageInformation.Rows)
                {
                    Guid messageId = new Guid(Convert.ToString(dr["MessageID"]));
                    string association = Convert.ToString(dr["Association"]);
                    string friendlyName = Convert.ToString(dr["FriendlyName"]);
                    string priority = Convert.ToString(dr["Priority"]);
                    string prefenceType = Convert.ToString(dr["PreferenceType"]);
                    MessageInformationItem item = new MessageInformationItem(messageId, association, friendlyName, priority, prefenceType);
                    listInfo.Add(item);
                }
            }
            return listInfo;
        }

        /// <summary>
        /// Gets all the message informations
        /// </summary>
        /// <returns>List of message preferences</returns>
        public IEnumerable<MessageInformationItem> GetAllMessageInformation()
        {
            try
            {
                // Unfiltered query, so the result holds every stored row.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM MessageInformation"))
                {
                    DataTable dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);
                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageInformationTable : Exception while retriving all message preferences.");
                throw ex;
            }
        }

        /// <summary>
        /// Gets the message preference for the given applications
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="Association">Application Id</param>
        /// <returns>List of message preferences</returns>
        public IEnumerable<MessageInformationItem> GetMessageInformation(Guid messageId, string Association)
        {
            try
            {
                // Uses the same case-insensitive match as IsMessageInformationExists and returns a
                // list, because the schema allows more than one row per pair.
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT * FROM MessageInformation WHERE Association COLLATE nocase = @association AND MessageID COLLATE nocase = @messageId"))
                {
                    cmd.Parameters.Add(new SQLiteParameter("@association", Association));
                    cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    DataTable dt = MessagingDatabase.GetInstance().ExecuteQuery(cmd);
                    return GetTableInfo(dt);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, string.Format("MessageInformationTable : Exception while retriving message information MessageID:'{0}' and application id:'{1}'.", messageId, Association));
                throw ex;
            }
        }

        /// <summary>
        /// Removes the message preference for the given application
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="Association">Application Id</param>
        /// <returns>If remove success then returns true or else return false</returns>
        public bool RemoveInformation(Guid messageId, string Association)
        {
            try
            {
                // An empty id or association returns false without running a delete.
                if (messageId != Guid.Empty && !string.IsNullOrEmpty(Association))
                {
                    using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM MessageInformation WHERE Association= @association AND MessageID= @messageId"))
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@association", Association));
                        cmd.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                        MessagingDatabase.GetInstance().ExecuteNonQuery(cmd);
                        Logger.Log(Logger.LogSeverity.Debug, string.Format("MessageInformationTable : Successfully deleted message information MessageID:'{0}' and application id:'{1}'.", messageId, Association));
                        // True is returned once the statement runs, even if no row matched.
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, string.Format("MessageInformationTable : Exception while deleting message information MessageID:'{0}' and application id:'{1}'.", messageId, Association));
                return false;
            }
        }
    }
}
