/*
 * Stores the notification center's notifications in one SQLite table of the messaging database,
 * reached through the shared MessagingDatabase instance. CreateTable builds the table once. The
 * add, update, mark-read and delete methods run parameterised statements keyed by the
 * notification's message id as Guid text. The read methods turn the returned rows into
 * WebAppNotification objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using GenericMessagingAddin.Model;
using GenericMessagingPlugin.Services.Repositories.SQLite;
using Evritra.VantageService.Utilities.LogUtil;

namespace GenericMessagingAddin.Services.Repositories.SQLite
{
    /// <summary>
    /// The notification center's inbox: one row per notification, in the messaging database.
    /// </summary>
    internal class WebAppNotificationTable
    {
        private const string TABLENAME = "WebAppNotification";

        /// <summary>
        /// Lazy builds the single instance on the first GetInstance call, and the private
        /// constructor keeps other code from creating another one.
        /// </summary>
        private static readonly Lazy<WebAppNotificationTable> Instance = new Lazy<WebAppNotificationTable>(() => new WebAppNotificationTable());

        private WebAppNotificationTable()
        {
        }

        public static WebAppNotificationTable GetInstance() => Instance.Value;

        /// <summary>
        /// Returns false when the table already exists and true after issuing the CREATE statement,
        /// so callers can tell a fresh database from an existing one.
        /// </summary>
        public bool CreateTable()
        {
            if (MessagingDatabase.GetInstance().IsTableExists(TABLENAME))
            {
                return false;
            }
            // MessageID has no UNIQUE constraint, so adding the same id twice leaves two rows, and
            // the update, mark-read and delete statements then act on both. Read holds 0 or 1.
            using (var command = new SQLiteCommand("CREATE TABLE " + TABLENAME +
                "(Id Integer PRIMARY KEY AUTOINCREMENT, MessageID TEXT, Title TEXT, Content TEXT, Initiative TEXT, TimeStamp INTEGER, Read INTEGER, Launch TEXT)"))
            {
                MessagingDatabase.GetInstance().ExecuteNonQuery(command);
            }
            return true;
        }

        public bool ExistsNotifications(Guid messageId)
        {
            using (var command = new SQLiteCommand("SELECT * FROM " + TABLENAME + " WHERE MessageID = @messageId"))
            {
                command.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                // A null result table compares as false, so a failed query reads as "does not
                // exist".
                return MessagingDatabase.GetInstance().ExecuteQuery(command)?.Rows.Count > 0;
            }
        }

        /// <summary>
        /// Inserts without checking for an existing row; ExistsNotifications tells whether the id
        /// is already stored.
        /// </summary>
        public bool AddNotification(WebAppNotification notification)
        {
            return Execute("INSERT INTO " + TABLENAME + " (MessageID, Title, Content, Initiative, TimeStamp, Read, Launch) " +
                "VALUES (@messageId, @title, @content, @initiative, @timestamp, @read, @launch)", notification);
        }

        public bool UpdateNotification(WebAppNotification notification)
        {
            return Execute("UPDATE " + TABLENAME + " SET Title = @title, Content = @content, Initiative = @initiative, TimeStamp = @timestamp, " +
                "Read = @read, Launch = @launch WHERE MessageID = @messageId", notification);
        }

        public bool SetNotificationToRead(Guid messageId)
        {
            return Execute("UPDATE " + TABLENAME + " SET Read = 1 WHERE MessageID = @messageId", messageId);
        }

        public bool DeleteNotification(Guid messageId)
        {
            return Execute("DELETE FROM " + TABLENAME + " WHERE MessageID = @messageId", messageId);
        }

        /// <summary>All notifications (null), the read ones (true) or the unread ones (false).</summary>
        public IEnumerable<WebAppNotification> GetNotifications(bool? read)
        {
            using (var command = new SQLiteCommand("SELECT * FROM " + TABLENAME + (read.HasValue ? " WHERE Read = @read" : string.Empty)))
            {
                if (read.HasValue)
                {
                    command.Parameters.Add(new SQLiteParameter("@read", read.Value ? 1 : 0));
                }
                var table = MessagingDatabase.GetInstance().ExecuteQuery(command);
                // A null table gives an empty list rather than null.
                return table == null ? new List<WebAppNotification>() : table.Rows.Cast<DataRow>().Select(WebAppNotification.FromDataRow).ToList();
            }
        }

        /// <summary>
        /// Counts by loading and mapping every matching row.
        /// </summary>
        public int GetNotificationCount(bool? read) => GetNotifications(read).Count();

        /// <summary>
        /// Returns true whenever the statement runs without an exception, whether or not any row
        /// matched, so updating an unknown id still returns true. An exception is logged with its
        /// message and turned into false.
        /// </summary>
        private bool Execute(string sql, WebAppNotification notification)
        {
            try
            {
                using (var command = new SQLiteCommand(sql))
                {
                    command.Parameters.Add(new SQLiteParameter("@messageId", notification.MessageId.ToString()));
                    command.Parameters.Add(new SQLiteParameter("@title", notification.Title));
                    command.Parameters.Add(new SQLiteParameter("@content", notification.Content));
                    command.Parameters.Add(new SQLiteParameter("@initiative", notification.Initiative));
                    command.Parameters.Add(new SQLiteParameter("@timestamp", notification.Timestamp));
                    command.Parameters.Add(new SQLiteParameter("@read", notification.Read ? 1 : 0));
                    command.Parameters.Add(new SQLiteParameter("@launch", notification.Launch));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(command);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WebAppNotificationTable : " + ex.Message);
                return false;
            }
        }

        private bool Execute(string sql, Guid messageId)
        {
            try
            {
                using (var command = new SQLiteCommand(sql))
                {
                    command.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(command);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("WebAppNotificationTable : " + ex.Message);
                return false;
            }
        }
    }
}
