/*
 * Keeps new-device events in a local SQLite file, one row per user id. InitialiseDB must run
 * first: the connection string sets FailIfMissing=True, so every other method fails, and only
 * logs, until the file exists. InitialiseDB then makes sure the table exists. InsertNewDeviceInfo
 * upserts a user's row with a UTC timestamp, ReadNewDeviceEvents returns rows under a day old and
 * purges older ones, and DeleteNewDevRow removes one user's row. Each method opens and closes its
 * own connection and logs failures instead of throwing.
 */
using AfwPubSubService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.SQLite;
using System.IO;

namespace AfwPubSubService.Helpers
{
    public class SQLiteUtility
    {
        /// <summary>
        /// The database file sits in the application's base directory, and every method reaches it
        /// through connectionString.
        /// </summary>
        private static string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\AfwPubSubBriroTix.db";        // path to db intend to be used by all AfW related services
        /// <summary>
        /// With FailIfMissing=True, opening a connection throws rather than creating the file,
        /// which is why InitialiseDB creates it explicitly.
        /// </summary>
        private static string connectionString = "Data Source=" + filePath + "; Version=3; FailIfMissing=True; Foreign Keys=True;";

        public static void InitialiseDB()
        {
            //If database file doesn't exist, create it
            if (!File.Exists(filePath))
            {
                // CreateFile makes an empty file; the table is added afterwards by CreateTable.
                SQLiteConnection.CreateFile(filePath);
                LogService.Log("Created new DB");
            }
            else
            {
                LogService.Log("Database is present");
            }
            // Runs on both branches; CREATE TABLE IF NOT EXISTS makes repeat calls harmless.
            CreateTable();
        }
        //Create SQLite tables
        public static void CreateTable()
        {
            try
            {
                using (SQLiteConnection sqlite_conn = new SQLiteConnection(connectionString))
                {
                    sqlite_conn.Open();

                    using (SQLiteCommand sqlite_cmd = new SQLiteCommand())
                    {
                        sqlite_cmd.Connection = sqlite_conn;
                        // user_id_pubsub is UNIQUE, which gives InsertNewDeviceInfo's ON CONFLICT
                        // clause its target. time_pubusb defaults to DATETIME('now'), which is
                        // UTC, and its spelling must match the other queries.
                        sqlite_cmd.CommandText = @"CREATE TABLE IF NOT EXISTS [afwnewdevpubsub] (
                          [ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                          [user_id_pubsub] VARCHAR(256)  NULL ON CONFLICT REPLACE UNIQUE,
                          [device_id_pubsub] VARCHAR(256)  NULL,
                          [time_pubusb] datetime NOT NULL DEFAULT (DATETIME('now')),
                            [customer_id_pubsub] VARCHAR(256)  NULL,
                            [enterprise_id_pubsub] VARCHAR(256)  NULL
                          )";
                        sqlite_cmd.ExecuteNonQuery();
                    }
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {

                LogService.Log("SQLite exception : " + ex);
            }
        }
        /// <summary>
        /// Inserting or updating new device attributes into SQLite
        /// </summary>
        /// <param name="newDevInfo"></param>            
        public static void InsertNewDeviceInfo(NewDeviceData newDevInfo)
        {
            // Inserting user "u1" twice leaves one row, updated in place and keeping its ID,
            // holding the second call's device, customer, enterprise and time.
            string addQuery = @"INSERT INTO afwnewdevpubsub(user_id_pubsub, device_id_pubsub, time_pubusb, customer_id_pubsub, enterprise_id_pubsub) 
                            VALUES(@UserID, @DevID, @DevTime, @CustID, @EntID) 
                            ON CONFLICT(user_id_pubsub) 
                            DO UPDATE SET device_id_pubsub = @DevID, time_pubusb = @DevTime, customer_id_pubsub = @CustID, enterprise_id_pubsub = @EntID; ";
            try
            {
                // A null argument is ignored silently, with nothing logged.
                if (newDevInfo != null)
                {
                    using (SQLiteConnection sqlite_conn = new SQLiteConnection(connectionString))
                    {
                        sqlite_conn.Open();
                        using (SQLiteCommand insertCommand = new SQLiteCommand(addQuery, sqlite_conn))
                        {
                            insertCommand.Parameters.AddWithValue("@UserID", newDevInfo.UserId);
                            insertCommand.Parameters.AddWithValue("@DevID", newDevInfo.DeviceId);
                            // The stored time is the moment of this call in UTC, not a value from
                            // newDevInfo, so the one-day checks against DATETIME('now') in
                            // ReadNewDeviceEvents compare UTC to UTC.
                            insertCommand.Parameters.AddWithValue("@DevTime", DateTime.UtcNow);
                            insertCommand.Parameters.AddWithValue("@CustID", newDevInfo.CustomerId);
                            insertCommand.Parameters.AddWithValue("@EntID", newDevInfo.EnterpriseId);
                            insertCommand.ExecuteNonQuery();
                        }
                        sqlite_conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Log("SQLite Insertion Exception :" + ex);
            }
        }
        /// <summary>
        /// Reading recent new device events as a list and deleting stale rows from the DB
        /// </summary>
        /// <returns></returns>
        public static List<NewDeviceData> ReadNewDeviceEvents()
        {
            List<NewDeviceData> newDevInfo = new List<NewDeviceData>();

            // Selects rows whose timestamp plus one day is still ahead of now. A row stamped 10:00
            // is returned until 10:00 the next day.
            string selectQuery = @"select user_id_pubsub, device_id_pubsub, time_pubusb, customer_id_pubsub, enterprise_id_pubsub from afwnewdevpubsub
                               where datetime(time_pubusb,'+1 day') > DATETIME('now')";

            // Uses a strict <, so a row exactly one day old is neither selected nor deleted on
            // this call.
            string deleteQuery = "delete from afwnewdevpubsub where datetime(time_pubusb,'+1 day') < DATETIME('now')";

            try
            {

                using (SQLiteConnection sqlite_conn = new SQLiteConnection(connectionString))
                {
                    sqlite_conn.Open();
                    using (SQLiteCommand selectCommand = new SQLiteCommand(selectQuery, sqlite_conn))
                    {
                        using (SQLiteDataReader reader = selectCommand.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                NewDeviceData newDev = new NewDeviceData();
                                // A NULL column reads as DBNull, whose ToString gives an empty
                                // string, so missing ids come back as "".
                                newDev.CustomerId = reader["customer_id_pubsub"].ToString();
                                newDev.DeviceId = reader["device_id_pubsub"].ToString();
                                newDev.EnterpriseId = reader["enterprise_id_pubsub"].ToString();
                                // The direct cast requires the provider to return this column as a
                                // DateTime. If it cannot, the outer catch logs the error and the
                                // whole call returns null.
                                newDev.Time = (DateTime)reader["time_pubusb"];
                                newDev.UserId = reader["user_id_pubsub"].ToString();
                                newDevInfo.Add(newDev);
                            }
                            // no need to delete individual rows, deleting all stale rows at once
                        }
                    }
                    // The purge runs on the same connection after the reader is disposed. Its own
                    // try means a failed delete is logged, but the rows already read are still
                    // returned.
                    try
                    {
                        using (SQLiteCommand deleteCommand = new SQLiteCommand(deleteQuery, sqlite_conn))
                        {
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                    catch (Exception delEx)
                    {
                        LogService.Log("Deleting stale SQLite notifications exception : " + delEx);
                    }

                    sqlite_conn.Close();

                    return newDevInfo;
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Reading SQLite Exception : " + ex);
            }
            // Null is reached only when opening or reading fails; with no recent rows the caller
            // gets an empty list instead.
            return null;
        }

        /// <summary>
        /// Delete new device record corresponding to user id
        /// </summary>
        /// <param name="userid"></param>
        /// <returns></returns>            
        public static bool DeleteNewDevRow(string userid)
        {

            // The user id is bound as a parameter, and deleting an id that has no row does
            // nothing.
            string query = "delete from afwnewdevpubsub where user_id_pubsub = @UserID";
            try
            {
                using (SQLiteConnection sqlite_conn = new SQLiteConnection(connectionString))
                {
                    sqlite_conn.Open();
                    using (SQLiteCommand deleteCommand = new SQLiteCommand(query, sqlite_conn))
                    {
                        deleteCommand.Parameters.AddWithValue("@UserID", userid);
                        deleteCommand.ExecuteNonQuery();
                    }
                    sqlite_conn.Close();
                }
            }
            catch (Exception ex)
            {
                LogService.Log("Reading SQLite Exception : " + ex);
            }
            // Returns true even when the delete failed or matched nothing; failures show up only
            // in the log.
            return true;
        }
    }
}
