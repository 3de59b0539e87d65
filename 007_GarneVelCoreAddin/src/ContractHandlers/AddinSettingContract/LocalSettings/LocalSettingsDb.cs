/*
 * Keeps per-user key/value settings in a SQLite database with one table per component. Setup opens
 * a single shared connection that every other method uses directly, so it must run first; without
 * it, each call throws inside its try block and returns null or false. Reads take the shared side
 * of a reader/writer lock, while writes, deletes and table drops take the exclusive side.
 * Component names are turned into table names by replacing punctuation with underscores and
 * quoting the result; keys, values and user names are bound as parameters. Errors are logged and
 * turned into null or false results instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract.LocalConfig;

namespace GarneVel.CoreAddin.ContractHandlers.AddinSettingContract.LocalSettings
{
    public static class LocalSettingsDb
    {
        /// <summary>
        /// Lets several reads run at once, while writes, deletes and drops run alone on the shared
        /// connection.
        /// </summary>
        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Guards only opening and closing the connection, not the queries.
        /// </summary>
        private static readonly object SetupLocker = new object();

        /// <summary>
        /// Null until Setup succeeds, and again after Dispose or a failed open.
        /// </summary>
        private static SQLiteConnection _dbConnection;

        /// <summary>
        /// {0} is the quoted table name and {1} the quoted primary-key constraint name; IF NOT
        /// EXISTS makes it harmless to run on every write.
        /// </summary>
        private const string SqlCreateTable =
            "CREATE TABLE IF NOT EXISTS  {0} (\r\n'Id' INTEGER NOT NULL CONSTRAINT {1} PRIMARY KEY AUTOINCREMENT,\r\n    'Key' TEXT NULL,\r\n    'Value' TEXT NULL,\r\n 'UserName' TEXT NULL\r\n);\r\n";

        /// <summary>
        /// Update-or-insert: changes() reports the rows the update touched. On the first write of a
        /// key for a user, 0 rows change and the insert runs; on later writes, 1 row changes and
        /// the insert's WHERE is false.
        /// </summary>
        private const string UpdateOrInsertData =
            "update {0} Set Value =@value where Key =@key and UserName=@username;\r\n" +
            "insert into {0} (Key,Value,UserName) select @key, @value, @username where (select changes() = 0);";

        private const string QueryData = "select Value from {0} where Key=@key and UserName=@username";

        private const string QueryAll = "select * from {0} where UserName=@username";

        private const string DeleteData = "delete from {0} where Key=@key and UserName=@username";

        private const string DropTable = "drop table {0}";

        /// <summary>
        /// A null path falls back to GetDbPath. Because Init swallows failures and leaves the
        /// connection null, the next call to Setup tries to open it again.
        /// </summary>
        public static void Setup(string dbPath=null)
        {
            lock (SetupLocker)
            {
                if (null == _dbConnection)
                {
                    Init(dbPath);
                }
            }
        }

        /// <summary>
        /// Clearing the field after closing lets a later Setup open a new connection.
        /// </summary>
        public static void Dispose()
        {
            lock (SetupLocker)
            {
                if (null != _dbConnection)
                {
                    _dbConnection.Close();

                    _dbConnection.Dispose();

                    _dbConnection = null;
                }
            }
        }

        /// <summary>
        /// Returns the user's pairs from the component's table, with a repeated key keeping its
        /// last value. Returns null on any failure, such as a component that was never written (no
        /// table) or a null component.
        /// </summary>
        public static Dictionary<string, string> ReadAllSettings(LocalSetting localSetting)
        {
            Dictionary<string, string> dbData = new Dictionary<string, string>();
            try
            {

                RwLock.EnterReadLock();

                using (new DisposeAction(() =>
                {
                    RwLock.ExitReadLock();
                }))
                {
                    using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                    {
                        // The caller's LocalSetting is changed in place to the sanitized component
                        // name.
                        localSetting.Component =  RemoveSpecialChar(localSetting.Component);
                        cmd.CommandText = String.Format(QueryAll, QuoteIdentifier(localSetting.Component));
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                           
                            while (dataReader.Read())
                            {
                                if (dataReader.HasRows)
                                {
                                    // A NULL column comes back as an empty string, because
                                    // DBNull.ToString returns one.
                                    dbData[ dataReader["Key"].ToString()] = dataReader["Value"].ToString() ;
                                }
                            }
                            return dbData;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return null;
        }

        /// <summary>
        /// Returns null when no row matches or the query fails, for example when the component's
        /// table does not exist yet.
        /// </summary>
        public static string ReadSetting(LocalSetting localSetting)
        {
            string dbData = null;

            try
            {
                localSetting.Component =  RemoveSpecialChar(localSetting.Component);

                RwLock.EnterReadLock();

                using (new DisposeAction(() =>
                {
                    RwLock.ExitReadLock();
                }))
                {
                    using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                    {

                        cmd.CommandText = String.Format(QueryData, QuoteIdentifier(localSetting.Component));
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        using (SQLiteDataReader dataReader = cmd.ExecuteReader())
                        {
                            // Only the first row is read; WriteSetting inserts only when its
                            // update touched no row for that key and user.
                            dataReader.Read();
                            if (dataReader.HasRows)
                            {
                                dbData =  dataReader["Value"].ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return dbData;
        }

        /// <summary>
        /// Creates the table on first use, then updates or inserts the value in one command;
        /// returns false after logging if anything throws.
        /// </summary>
        public static bool WriteSetting(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);

                RwLock.EnterWriteLock();

                using (new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                }))
                {
                    using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                    {

                        var tableName = QuoteIdentifier(localSetting.Component);
                        // Both statements share one command text and the three parameters bound
                        // below, so the table exists before the upsert runs.
                        var sql = String.Format(SqlCreateTable, tableName, QuoteIdentifier("PK_" + localSetting.Component)) + ";" +
                                      String.Format(UpdateOrInsertData, tableName);
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        cmd.Parameters.Add("@value", DbType.String).Value = localSetting.Value;
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Returns true even when no row matched, and false with a warning when the table is
        /// missing or the command fails.
        /// </summary>
        public static bool DeleteSetting(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);

                RwLock.EnterWriteLock();

                using (new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                }))
                {
                    using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                    {
                        var sql = String.Format(DeleteData, QuoteIdentifier(localSetting.Component)) ?? "";
                        cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                        cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Drops the whole table, removing the rows of every user. With no IF EXISTS, a missing
        /// table makes this log a warning and return false.
        /// </summary>
        public static bool DeleteTable(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);

                RwLock.EnterWriteLock();

                using (new DisposeAction(() =>
                {
                    RwLock.ExitWriteLock();
                }))
                {
                    using (SQLiteCommand cmd = _dbConnection.CreateCommand())
                    {
                        var sql = String.Format(DropTable, QuoteIdentifier(localSetting.Component)) ?? "";
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn(e.Message);
            }

            return false;
        }

        /// <summary>
        /// Replaces each bracket, space, dash, dot and many other ASCII and full-width punctuation
        /// marks with an underscore. For example, "My-App.v2" becomes "My_App_v2", so "a-b" and
        /// "a.b" end up in the same table. A null text throws, and the callers catch that.
        /// </summary>
        private static String RemoveSpecialChar(String text)
        {
            String pattern = "[\\[ \\] \\^ \\-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·.、。，；,;\"‘’“”-]";
            return Regex.Replace(text, pattern, "_");
        }

        /// <summary>
        /// Wraps the name in double quotes and doubles any embedded quote, so a"b becomes "a""b".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// On failure, the half-made connection is disposed and the field is left null, so Setup
        /// can retry.
        /// </summary>
        private static void Init(string dbPth=null)
        {
            try
            {

                var dbPath = dbPth ?? GetDbPath();
                // Exclusive locking mode makes SQLite keep its file lock once it has taken it, so
                // other connections cannot use the file while this one holds it.
                _dbConnection = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;Locking Mode=EXCLUSIVE;");


                _dbConnection.Open();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
                if (null != _dbConnection)
                {
                    _dbConnection.Dispose();
                    _dbConnection = null;
                }
            }
        }

        /// <summary>
        /// Puts the database in a Settings subfolder of the service config root, creating that
        /// folder with the system-only helper. It also moves in any older file from the root before
        /// returning the path.
        /// </summary>
        private static string GetDbPath()
        {
            var dbName = "LocalSettings.db";
            var folder = VantageConfigUtil.ServiceConfigRoot + @"\Settings";
            var dbPath = folder + @"\"+dbName;
            FileSystemUtil.SystemSecureFolder.CreateFolderSystemAccessOnly(folder);
           MigrateOriginDb(dbName, dbPath);
            return dbPath;
        }


        private static void MigrateOriginDb(string dbName, string newDbPath)
        {
            try
            {
                var oldDbPath = VantageConfigUtil.ServiceConfigRoot + @"\" + dbName;
                if (File.Exists(oldDbPath))
                {
                    // File.Move throws if a file already exists at the new path; the error is
                    // logged and the old file stays where it was.
                    File.Move(oldDbPath,newDbPath);
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Error(e.Message);
            }
        }
    }
}
