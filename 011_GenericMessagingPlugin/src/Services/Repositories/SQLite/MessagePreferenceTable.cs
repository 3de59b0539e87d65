using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
	using GenericMessagingPlugin.Services.Repositories.Preference;
    using Evritra.Modern.Utilities.Services.Logging;

    /// <summary>
    /// Singleton access to the MessagePreference table. Each row holds one switch for one AppID and
    /// PreferenceType pair. All SQL runs through MessagingDatabase.GetInstance().
    /// </summary>
    internal class MessagePreferenceTable : IMessagePreferenceAgent
	{
		#region Local variables

        /// <summary>
        /// The table name.
        /// </summary>
        private const string TABLENAME = "MessagePreference";

		#endregion

		#region constructors

        /// <summary>
        /// Instance of the <see cref="MessagePreferenceTable"/> class.
        /// </summary>
        private static readonly Lazy<MessagePreferenceTable> Instance = new Lazy<MessagePreferenceTable>(() => new MessagePreferenceTable());

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns the Instance of the <see cref="MessagePreferenceTable"/> class.
        /// </summary>
        /// <returns>
        /// The <see cref="MessagePreferenceTable"/>.
        /// </returns>
        public static MessagePreferenceTable GetInstance()
		{
			// Lazy<T> in its default mode builds the instance on the first call and only once,
			// even when several threads call at the same time.
			return Instance.Value;
		}
		#endregion

		#region constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MessagePreferenceTable"/> class.
        /// </summary>
        private MessagePreferenceTable()
        {
        }
		#endregion

		#region IMessagePreferenceAgent Methods

        /// <summary>
        /// Methos. which may create message preference table
        /// </summary>
        /// <returns>True task is completed sucessfully,false otherwise</returns>
        public bool CreateTable()
        {
            try
            {
                // Returns false, not an error, when the table already exists, so repeated calls
                // leave the existing table and its rows untouched.
                return CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while creating table.");
                throw ex;
            }
        }
        /// <summary>
        /// Insert new record with specified preference.
        /// </summary>
        /// <param name="item">
        /// The <see cref="PreferenceItem"/> which need to add.
        /// </param>
        /// <returns>
        /// True if successfully inserted record,false otherwise.
        /// </returns>
        public bool AddToPreference(PreferenceItem item)
        {
            try
            {
                // A null or empty AppID is refused with false before any SQL runs. A null item
                // throws here, is logged, and also ends as false.
                if (!string.IsNullOrEmpty(item.AppID))
                {
                    // The lookup ignores ASCII letter case in AppID and type, so a pair that
                    // differs only in case takes the update path and no second row is inserted.
                    if (this.IsPreferenceExists(item.AppID,item.Type))
                    {
                        // The update's result is not checked. UpdatePreference logs its own
                        // failures, and this method still returns true.
                        this.UpdatePreference(item);
                    }
                    else
                    {
                        var type = item.Type;
                        // IsEnabled is bound as given. GetTableInfo reads the column back through
                        // Convert.ToInt16.
                        using (var sqliteCommand = new SQLiteCommand(
                                "INSERT INTO MessagePreference (AppID,PreferenceType,IsEnabled) values(@appId,@prefType,@isEnabled)"))
                        {
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@appId", item.AppID));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@prefType", type));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@isEnabled", item.IsEnabled));
                            MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while inserting record.");
                return false;
            }
        }

        /// <summary>
        /// Get all message preferences from database.
        /// </summary>
        /// <returns>
        /// Return message preferences enumerator.
        /// </returns>
        public IEnumerable<PreferenceItem> GetAllPreferences()
        {
            try
            {
                using (var sqliteCommand = new SQLiteCommand("SELECT * FROM MessagePreference"))
                {
                    var messagePreferences = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    return this.GetTableInfo(messagePreferences);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while retriving all message preferences.");
                throw ex;
            }
        }

        /// <summary>
        /// Get message preferences by App Id
        /// </summary>
        /// <returns>
        /// Return PreferenceItem list.
        /// </returns>
        public IEnumerable<PreferenceItem> GetPreferencesByApp(string appID)
        {
            try
            {
                using (var sqliteCommand =
                    new SQLiteCommand("SELECT * FROM MessagePreference WHERE AppID COLLATE nocase = @appId"))
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@appId", appID));
                    var messagePreferences = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    return this.GetTableInfo(messagePreferences);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while retriving message preferences by app id.");
                throw ex;
            }
        }

        /// <summary>
        /// Get message preferences by preference type.
        /// </summary>
        /// <returns>
        /// Return PreferenceItem list.
        /// </returns>
        public IEnumerable<PreferenceItem> GetPreferencesByType(string type)
        {
            try
            {
				using (var sqliteCommand = new SQLiteCommand("SELECT * FROM MessagePreference WHERE PreferenceType COLLATE nocase = @type"))
				{
					sqliteCommand.Parameters.Add(new SQLiteParameter("@type", type));
					var messagePreferences = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
					return this.GetTableInfo(messagePreferences);
				}
			}
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while retriving message preferences by preference type.");
                throw ex;
            }
        }

        /// <summary>
        /// Remove preferences by app id.
        /// </summary>
        public bool RemoveFromPreferenceByApp(string appID)
        {
            try
            {
                if (!string.IsNullOrEmpty(appID))
                {
                    // The reads use COLLATE nocase, but this match is case-sensitive, so appID
                    // must have the stored case for rows to be removed.
                    using (var sqliteCommand = new SQLiteCommand("DELETE FROM MessagePreference WHERE AppID= @appId"))
                    {
                        sqliteCommand.Parameters.Add(new SQLiteParameter("@appId", appID));
                        MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                        Logger.Log(Logger.LogSeverity.Info, "MessagePreferenceTable : Successfully deleted perference by message id.");
                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while deleting perference by app Id.");
                return false;
            }
        }

        /// <summary>
        /// Remove preferences by preference type.
        /// </summary>
        public bool RemoveFromPreferenceByType(string type)
        {
            try
            {
                // A null type binds SQL NULL, which equals no value, so nothing is deleted and
                // true is still returned. True only means no exception occurred.
                using (var sqliteCommand = new SQLiteCommand("DELETE FROM MessagePreference WHERE PreferenceType= @type"))
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@type", type));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    Logger.Log(Logger.LogSeverity.Info, "MessagePreferenceTable : Successfully deleted perference by preference type.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessagePreferenceTable : Exception while deleting perference by preference type.");
                return false;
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
                // tableName is concatenated into the SQL, so it must be a fixed identifier such as
                // TABLENAME. AUTOINCREMENT keeps the IDs of deleted rows from being given out
                // again. No unique constraint covers AppID and PreferenceType; only the check in
                // AddToPreference keeps one row per pair.
                using (var sqliteCommand = new SQLiteCommand("CREATE TABLE " + tableName + "(ID Integer PRIMARY KEY AUTOINCREMENT,AppID TEXT, PreferenceType TEXT,IsEnabled INT)"))
                {
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    Logger.Log(Logger.LogSeverity.Info, "MessagePreferenceTable : " + tableName + " successfully created.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This method checks whether the preference exists by checking the app ID and preference type values
        /// </summary>
        /// <returns>True of record exists,false otherwise</returns>
        private bool IsPreferenceExists(string appID, string type)
		{
			// Both columns compare without regard to ASCII letter case.
			using (var sqliteCommand = new SQLiteCommand("SELECT * FROM MessagePreference WHERE AppID COLLATE nocase = @appId AND PreferenceType COLLATE nocase = @type"))
			{
				sqliteCommand.Parameters.Add(new SQLiteParameter("@appId", appID));
                sqliteCommand.Parameters.Add(new SQLiteParameter("@type", type));
                var messagePreferences = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);

				// A null result from ExecuteQuery is treated as no match.
				if (messagePreferences != null && messagePreferences.Rows.Count > 0)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// This method updates an existing record
		/// </summary>
		/// <param name="item">PreferenceItem which to update</param>
		/// <returns>True of row updated,False otherwise</returns>
		private bool UpdatePreference(PreferenceItem item)
		{

			try
			{
                if (!string.IsNullOrEmpty(item.AppID))
                {
                    // Only IsEnabled changes. The match ignores ASCII letter case, and true is returned
                    // whether or not a row matched.
                    using (var sqliteCommand = new SQLiteCommand("UPDATE MessagePreference SET IsEnabled= @isEnabled WHERE AppID COLLATE nocase = @appId AND PreferenceType COLLATE nocase = @prefType"))
                    {
                        sqliteCommand.Parameters.Add(new SQLiteParameter("@isEnabled", item.IsEnabled));
                        sqliteCommand.Parameters.Add(new SQLiteParameter("@appId", item.AppID));
                        sqliteCommand.Parameters.Add(new SQLiteParameter("@prefType", item.Type));
                        MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                        Logger.Log(Logger.LogSeverity.Info, string.Format("MessagePreferenceTable: Message updated successfully for application :'{0}' type: '{1}' ",
                            item.AppID,item.Type));
                        return true;
                    }
                }
				return false;
			}
			catch (Exception ex)
			{
				Logger.Log(ex, "MessagePreferenceTable : Exception while updating record.");
				return false;
			}
		}

        /// <summary>
        /// Collects the required preference information and creates a list of <see cref="PreferenceItem"/>
        /// </summary>
        /// <param name="messagePreferences">The data-table from which to parse the preference information</param>
        /// <returns>A list of <see cref="PreferenceItem"/></returns>
        private List<PreferenceItem> GetTableInfo(DataTable messagePreferences)
        {
            var messagePreferencesList = new List<PreferenceItem>();

            // An empty result gives an empty list, never null. A null DataTable throws here, and
            // the public readers log and rethrow it.
            if (messagePreferences.Rows.Count > 0)
            {
                foreach (DataRow row in messagePreferences.Rows)
                {
                    Convert.ToInt64(row["ID"]);
                    var type = Convert.ToString(row["PreferenceType"]);
                    var appId = Convert.ToString(row["AppID"]);
                    // IsEnabled is read as a 16-bit number and passed to PreferenceItem as that
                    // number, not as a bool.
                    var isEnabled = Convert.ToInt16(row["IsEnabled"]);
                    PreferenceItem item = new PreferenceItem(appId,type,isEnabled);
                    messagePreferencesList.Add(item);
                }
            }

            return messagePreferencesList;
        }
        #endregion
    }
}
