/*
 * Stores and reads message resources, which are key/value strings tied to a message id and a
 * resource type, in one SQLite table through the shared MessagingDatabase singleton. Callers get
 * the single instance from GetInstance, and CreateTable must have run before the other calls,
 * since they all name the table directly. AddToResource acts as an upsert: it looks for a row with
 * the same message id and key, then either updates its Value or inserts a new row. The read
 * methods run a SELECT and pass the DataTable to GetTableInfo, which turns each row into a
 * ResourceItem. Message ids are stored as Guid.ToString text and parsed back with new Guid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
	using GenericMessagingPlugin.Services.Repositories.Resources;
    using Evritra.Modern.Utilities.Services.Logging;

    /// <summary>
    /// The constructor is private, so GetInstance is the only way to reach this table.
    /// </summary>
    internal class MessageResourceTable
	{
		#region Local variables
        
        /// <summary>
        /// The table name.
        /// </summary>
        private const string TABLENAME = "MessageResources";
        
		#endregion

		#region constructors
        
        /// <summary>
        /// Instance of the <see cref="MessageResourceTable"/> class.
        /// </summary>
        private static readonly Lazy<MessageResourceTable> Instance = new Lazy<MessageResourceTable>(() => new MessageResourceTable());
        
		#endregion

        #region Public Methods
        
        /// <summary>
        /// Returns the Instance of the <see cref="MessageResourceTable"/> class.
        /// </summary>
        /// <returns>
        /// The <see cref="MessageResourceTable"/>.
        /// </returns>
        public static MessageResourceTable GetInstance()
        {
            // The Lazy builds the instance on first access. With this constructor overload,
            // concurrent first callers still receive the same object.
            return Instance.Value;
        }
        #endregion
        
		#region constructors
        
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageResourceTable"/> class.
        /// </summary>
        private MessageResourceTable()
        {
        }
        #endregion

        #region IResourceAgent Methods

        /// <summary>
        /// Methos. which may create message resource table
        /// </summary>
        /// <returns>True task is completed sucessfully,false otherwise</returns>
        public bool CreateTable()
        {
            try
            {
                // Returns false without changing anything when the table already exists, so it can
                // be called again on later starts.
                return this.CreateTable(TABLENAME);
            }
            catch (Exception ex)
            {
                // Creation errors are logged and then thrown to the caller. AddToResource does the
                // opposite and turns its errors into false.
                Logger.Log(ex, "MessageResourceTable : Exception while creating table.");
                throw ex;
            }
        }
        
        /// <summary>
        /// Insert new record with specified resource.
        /// </summary>
        /// <param name="item">
        /// The <see cref="ResourceItem"/> which need to add.
        /// </param>
        /// <returns>
        /// True if successfully inserted record,false otherwise.
        /// </returns>
        public bool AddToResource(ResourceItem item)
        {
            try
            {
                // An empty message id returns false before any database access.
                if (item.MessageId != Guid.Empty)
                {
                    // A row with the same message id and key is updated in place. Each such pair
                    // therefore keeps one row as long as rows are written through this method.
                    if (this.IsResourceExists(item.MessageId, item.Key))
                    {
                        // Only Value changes on this path; the stored type columns keep their
                        // first values. UpdateResouce logs its own errors and its result is not
                        // used, so this branch still reaches return true.
                        this.UpdateResouce(item);
                    }
                    else
                    {
                        // The "d" format gives the enum's numeric value as decimal text, which is
                        // then parsed; a member with value 3 becomes "3", then 3. The "g" format
                        // gives the member name, and the row stores both forms. A value outside
                        // the Int16 range throws OverflowException, which the catch below turns
                        // into false.
                        var typeId = Convert.ToInt16(item.Type.ToString("d"));
                        var type = item.Type.ToString("g");
                        using (var sqliteCommand =
                            new SQLiteCommand(
                                "INSERT INTO MessageResources (MessageID,ResourceTypeID,ResourceType,Key,Value) values(@messageId,@resourceTypeId,@resourceType,@itemKey,@itemValue)"))
                        {
                            // Guid.ToString produces lowercase hyphenated hex. Every other method
                            // writes and matches ids in this same form.
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", item.MessageId.ToString()));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@resourceTypeId", typeId));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@resourceType", type));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@itemKey", item.Key));
                            sqliteCommand.Parameters.Add(new SQLiteParameter("@itemValue", item.Value));
                            MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                        }
                    }
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure ends here, including a null item, which throws as soon as MessageId
                // is read.
                Logger.Log(ex, "MessageResourceTable : Exception while inserting record.");
                return false;
            }
        }

        /// <summary>
        /// Get all resources from database.
        /// </summary>
        /// <returns>
        /// Return resource enumerator.
        /// </returns>
        public IEnumerable<ResourceItem> GetAllResources()
        {
            try
            {
                using (var sqliteCommand = new SQLiteCommand("SELECT * FROM MessageResources"))
                {
                    var messageResources = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    // The list is fully built before the command is disposed, so callers receive
                    // materialised items rather than a deferred query.
                    return this.GetTableInfo(messageResources);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageResourceTable : Exception while retriving all message resources.");
                throw ex;
            }
        }

        /// <summary>
        /// Get resources by message Id
        /// </summary>
        /// <returns>
        /// Return ResourceItem enumerator.
        /// </returns>
        public IEnumerable<ResourceItem> GetResources(Guid messageId)
        {
            try
            {
                using (
                    var sqliteCommand =
                        new SQLiteCommand("SELECT * FROM MessageResources WHERE MessageID COLLATE nocase =@messageId")
                    )
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    var messageResources = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);
                    return this.GetTableInfo(messageResources);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageResourceTable : Exception while retriving resources by message Id.");
                throw ex;
            }
        }

        /// <summary>
        /// Remove resoure by message id.
        /// </summary>
        public bool RemoveFromResource(Guid messageId)
        {
            try
            {
                // Unlike the reads, this DELETE uses the default binary comparison, so it removes
                // only rows whose MessageID text exactly equals the lowercase form.
                using (
                    var sqliteCommand = new SQLiteCommand("DELETE FROM MessageResources WHERE MessageID=@messageId")
                    )
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    Logger.Log(Logger.LogSeverity.Info, "MessageResourceTable : Successfully deleted resource by message id.");
                    // True means the statement ran. It holds even when no row matched.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageResourceTable : Exception while deleting resources by message Id.");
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
                // Only the TABLENAME constant reaches this concatenation. ID autoincrements,
                // ResourceTypeID holds the enum number and ResourceType holds its name.
                using (var sqliteCommand = new SQLiteCommand("CREATE TABLE " + tableName + "(ID Integer PRIMARY KEY AUTOINCREMENT,MessageID TEXT,ResourceTypeID INT,ResourceType VARCHAR(20),Key TEXT,Value TEXT)"))
                {
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    Logger.Log(Logger.LogSeverity.Info, "MessageResourceTable : " + tableName + " successfully created.");
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Check record exists or not based on message id and key
        /// </summary>
        /// <param name="messageId">Message Id</param>
        /// <param name="key">Message key</param>
        /// <returns>true if record exists; false otherwise</returns>
        private bool IsResourceExists(Guid messageId, string key)
        {
            // MessageID is compared without case, but Key uses binary comparison, so "Title" and
            // "title" count as different resources for the same message.
            using (var sqliteCommand = new SQLiteCommand("SELECT * FROM MessageResources WHERE MessageID COLLATE nocase = @messageId and Key= @itemKey"))
            {
                sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", messageId.ToString()));
                sqliteCommand.Parameters.Add(new SQLiteParameter("@itemKey", key));
                var messageResources = MessagingDatabase.GetInstance().ExecuteQuery(sqliteCommand);

                if (messageResources != null && messageResources.Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Update resource item to storage
        /// </summary>
        /// <param name="item">ResourceItem to update</param>
        /// <returns>true if sucessfully updated; false otherwise</returns>
        private bool UpdateResouce(ResourceItem item)
        {
            try
            {
                // The WHERE clause compares MessageID exactly. Rows inserted by AddToResource
                // carry the same Guid.ToString text, so they match.
                using (var sqliteCommand = new SQLiteCommand("UPDATE MessageResources SET Value= @itemValue WHERE MessageID= @messageId and Key= @itemKey"))
                {
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@itemValue", item.Value));
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@messageId", item.MessageId.ToString()));
                    sqliteCommand.Parameters.Add(new SQLiteParameter("@itemKey", item.Key));
                    MessagingDatabase.GetInstance().ExecuteNonQuery(sqliteCommand);
                    Logger.Log(Logger.LogSeverity.Info, string.Format("MessageResourceTable: Message resource has been successfully updated for message id :'{0}' key: '{1}' ",
                        item.MessageId,item.Key));
                    // Returns true once the statement runs, whatever the number of rows it
                    // changed.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "MessageResourceTable : Exception while updating message resouce.");
                return false;
            }
        }

        /// <summary>
        /// Map items from data table to message resource items.
        /// </summary>
        /// <param name="messageResources">Resource data table</param>
        /// <returns>List of message resources information</returns>
        private List<ResourceItem> GetTableInfo(DataTable messageResources)
        {
            var messageResourcesList = new List<ResourceItem>();

            if (messageResources.Rows.Count > 0)
            {
                foreach (DataRow row in messageResources.Rows)
                {
                    // The stored ResourceTypeID value is cast directly to ResourceType. The
                    // ResourceType name column is never read back.
                    ResourceType typeValue = (ResourceType)row["ResourceTypeID"];

                    // Text that is not a valid Guid throws FormatException. GetAllResources and
                    // GetResources log that exception and rethrow it.
                    var messageId = new Guid(Convert.ToString(row["MessageID"]));
                    var key = Convert.ToString(row["Key"]);
                    var value = Convert.ToString(row["Value"]);

                    ResourceItem item = new ResourceItem(messageId,typeValue, key,value);
                    messageResourcesList.Add(item);
                }
            }

            // An empty result gives an empty list, never null.
            return messageResourcesList;
        }
        #endregion
    }
}
