/*
 * Holds the single SQLite connection used by the MessageSchedule and MessageHistory table classes,
 * pointing at MessagingHistory.sqlite under the user's local application data folder. Construction
 * creates the folder and an empty database file when they are missing, then builds the connection
 * without opening it. Each operation locks on that connection, opens it if closed, attaches it to
 * the caller's command and runs the command. A finally block then closes it, so the connection is
 * open only during a call and calls run one at a time. Table classes create parameterised commands
 * without a connection and pass them in.
 */
using Evritra.Modern.Utilities.Services.Logging;
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace GenericMessagingPlugin.Services.Repositories.SQLite
{
    internal class MessagingDatabase
    {
        private const string DBNAME = "MessagingHistory.sqlite";                
        readonly string _dbPath;
        
        private string _connectionString;
        /// <summary>
        /// Also serves as the lock object for every database call, so concurrent callers are
        /// serialised on it.
        /// </summary>
        private SQLiteConnection _connection;

        /// <summary>
        /// Ends true whenever CreateDBfile returns, since both of its branches set it.
        /// </summary>
        private bool _isDBFileExists;

        /// <summary>
        /// Lazy&lt;T&gt; runs the constructor on first access; with default settings, if the
        /// constructor throws, the same exception is rethrown on every later GetInstance call.
        /// </summary>
        private static readonly Lazy<MessagingDatabase> Instance
            = new Lazy<MessagingDatabase>(() => new MessagingDatabase());

        /// <summary>
        /// Returns the single instance of MessagingDatabase
        /// </summary>
        /// <returns></returns>
        public static MessagingDatabase GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// private contructor for singleton 
        /// </summary>
        private MessagingDatabase()
        {
            _dbPath = GetPathToDatabaseDir();
            // The directory from GetPathToDatabaseDir has no trailing separator, hence the
            // explicit backslash, giving a path ending in db\MessagingHistory.sqlite.
            _connectionString = "Data Source = " + _dbPath + "\\" + DBNAME + "; Version = 3;";

            // create config db file at the specified path
            CreateDBfile();

            // Initialize db connection
            InitializeConnection();
        }

        /// <summary>
        /// Create db file on the specified path
        /// </summary>
        private void CreateDBfile()
        {
            _isDBFileExists = false;
            
            if (!Directory.Exists(_dbPath))
            {
                Directory.CreateDirectory(_dbPath);
                Logger.Log(Logger.LogSeverity.Debug, "MessagingDatabase : Action history DB path has sucessfully created.");
            }

            if (!File.Exists(Path.Combine(_dbPath, DBNAME)))
            {
                // CreateFile writes an empty database; each table class adds its table later
                // through its own CreateTable.
                SQLiteConnection.CreateFile(Path.Combine(_dbPath, DBNAME));
                _isDBFileExists = true;
                Logger.Log(Logger.LogSeverity.Debug, "MessagingDatabase : Action history database sucessfully created.");
            }
            else
            {
                _isDBFileExists = true;
                Logger.Log(Logger.LogSeverity.Debug, "MessagingDatabase : Action history database already exists.");
            }
        }

        /// <summary>
        /// gets db connection status. this flag auto updates with the change of file connection
        /// </summary>
        public bool IsDBFileExists { get => _isDBFileExists; private set { if (_isDBFileExists != value) _isDBFileExists = value; } }

        /// <summary>
        /// Changing this after construction has no effect on _connection, which is built once from
        /// the value held at that time.
        /// </summary>
        public string ConnectionString { get => _connectionString; set { if (_connectionString != value) _connectionString = value; } }

        private void InitializeConnection()
        {
            // In the constructor's order the file flag is already true here, so the warning branch
            // runs only if the connection string is blank.
            if (!IsDBFileExists || string.IsNullOrWhiteSpace(ConnectionString))
            {
                Logger.Log(Logger.LogSeverity.Warning, "MessagingDatabase : DB Connection failed.");
            }
            else
            {
                _connection = new SQLiteConnection(ConnectionString);
                Logger.Log(Logger.LogSeverity.Debug, "MessagingDatabase : DB Connection successfully created.");
            }
        }

        /// <summary>
        /// Verify if Table Exists
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool IsTableExists(string tableName)
        {
            lock (_connection)
            {
                try
                {
                    if (_connection.State == ConnectionState.Closed)
                    {
                        _connection.Open();
                    }
                    using (var cmd = new SQLiteCommand(_connection))
                    {
                        // Counts schema entries of type table whose name matches ignoring case;
                        // Convert.ToInt16 turns the returned count into a number.
                        cmd.CommandText = "SELECT Count(*) FROM sqlite_master WHERE type = 'table' AND name COLLATE nocase = @nameOfTable";
                        cmd.Parameters.Add(new SQLiteParameter("@nameOfTable", tableName));

                        if (Convert.ToInt16(cmd.ExecuteScalar()) > 0)
                        {
                            return true; // Table Exists
                        }

                        return false; // Table doesn't exits

                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Closing in finally means the connection never stays open between calls,
                    // including after an exception.
                    if (_connection.State == ConnectionState.Open)
                    {
                        _connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Execute command for UPDATE, INSERT, DELETE
        /// </summary>
        /// <param name="cmd"></param>
        public void ExecuteNonQuery(SQLiteCommand cmd)
        {
            lock (_connection)
            {
                try
                {
                    if (_connection.State == ConnectionState.Closed)
                    {
                        _connection.Open();
                    }

                    // Any connection already set on the command is replaced by the shared one.
                    cmd.Connection = _connection;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (_connection.State == ConnectionState.Open)
                    {
                        _connection.Close();
                    }
                }
            }
        }


        /// <summary>
        /// Retrieves records from database using select query
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public DataTable ExecuteQuery(SQLiteCommand cmd)
        {
            lock (_connection)
            {
                try
                {
                    if (_connection.State == ConnectionState.Closed)
                    {
                        _connection.Open();
                    }


                    cmd.Connection = _connection;
                    var dt = new DataTable();
                    using (var reader = cmd.ExecuteReader())
                    {
                        // DataTable.Load reads every row before the finally block closes the
                        // connection, so the returned table stays usable afterwards.
                        dt.Load(reader);
                        reader.Close();
                    }

                    return dt;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    if (_connection.State == ConnectionState.Open)
                    {
                        _connection.Close();
                    }
                }
            }
        }

        internal static string GetPathToDatabaseDir()
        {
            // Yields a fixed folder chain under LocalApplicationData ending in a db folder, with
            // each combined part adding one separator.
            return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     @"Evritra\ImController\PluginData\",
                     @"GenericMessagingPlugin",
                     @"db");
        }
    }
}
