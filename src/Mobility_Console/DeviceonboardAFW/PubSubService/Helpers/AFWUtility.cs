/*
 * Runs parameterized ODBC queries and converts the open reader into a string, string arrays, rows,
 * a number, a row count or a yes/no answer. Each public ExecuteQueryFor helper passes one private
 * reader callback to the generic ExecuteQuery. That method opens a fresh connection and falls back
 * to AppConstants.MainDBConnectionString when no connection string is given. It then passes the
 * reader and a user object to the callback, and that user object carries the default value for the
 * single-value readers. Cells become text in ReadDbColumn, so numeric results are parsed back from
 * strings. Query errors are logged and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
using AfwPubSubService.Models;

namespace AfwPubSubService.Helpers
{
    static class DbUtility
    {
        /// <summary>
        /// Opens and immediately closes a connection to test that it can be reached. Any exception,
        /// including a malformed connection string, is logged and returned as false instead of
        /// being thrown.
        /// </summary>
        public static bool CheckConnection(string connectionstring = null)
        {
            try
            {
                if(string.IsNullOrWhiteSpace(connectionstring))
                {
                    connectionstring = AppConstants.MainDBConnectionString;
                }
                using (OdbcConnection connection = new OdbcConnection(connectionstring))
                {
                    connection.Open();
                    connection.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.Log("Error while connecting to SQL Server", ex);
            }
            return false;
        }

        /// <summary>
        /// Opens one connection per call and delegates to the private overload with no transaction.
        /// The using block disposes the connection even when the inner call rethrows. OnResult
        /// decides how T is built from the reader, and UserObject reaches it unchanged. An
        /// exception from Open is outside the inner try, so it reaches the caller without the query
        /// log entry.
        /// </summary>
        public static T ExecuteQuery<T>(string Query, object[] Parameters, OnQueryResult<T> OnResult, object UserObject, string connectionString = null)
        {
            DateTime StartTime = DateTime.Now;
            T ReturnData = default(T);
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = AppConstants.MainDBConnectionString;
            }
            using (OdbcConnection DbConnection = new OdbcConnection(connectionString))
            {
                DbConnection.Open();
                ReturnData = ExecuteQuery(DbConnection, null, Query, Parameters, OnResult, UserObject);
                DbConnection.Close();
            }

            return ReturnData;
        }

        /// <summary>
        /// Runs the query on an already open connection, optionally inside a transaction. With a
        /// null callback the query still executes, but the result is default(T).
        /// </summary>
        static T ExecuteQuery<T>(OdbcConnection DbConnection, OdbcTransaction DbTransaction, string Query, object[] Parameters, OnQueryResult<T> OnResult, object UserObject)
        {
            T ReturnData = default(T);
            try
            {
                using (OdbcCommand DbCommand = DbConnection.CreateCommand())
                {
                    // The timeout is in seconds, so the driver cancels a query after 200 seconds.
                    DbCommand.CommandTimeout = 200;
                    // The isolation statement is prepended to the same batch, so every query on
                    // this path reads uncommitted data. The prefix contains no ? markers, so the
                    // caller's markers still line up with Parameters.
                    DbCommand.CommandText = "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED; " + Environment.NewLine + Query;
                    if (DbTransaction != null)
                        DbCommand.Transaction = DbTransaction;

                    // ODBC parameters are positional, so values bind to the ? markers in array
                    // order.
                    if (Parameters != null)
                        foreach (object Param in Parameters)
                            AddDbParameterToCommand(DbCommand, Param);

                    using (OdbcDataReader DBreader = DbCommand.ExecuteReader())
                    {
                        // The callback runs while the reader is open and must finish reading
                        // before the using block closes it.
                        if (OnResult != null)
                            ReturnData = OnResult.Invoke(DBreader, UserObject);

                        DBreader.Close();
                    }
                }
            }
            catch (Exception Ex)
            {
                // Parameter values are joined by their ToString, so a null parameter shows as an
                // empty slot. The bare throw keeps the original stack trace.
                LogService.Log("Query Error : " + Query + " ~ Parameters : " + (Parameters == null ? string.Empty : string.Join(",", Parameters)), Ex);
                ReturnData = default(T);
                throw;
            }
            return ReturnData;
        }

        /// <summary>
        /// Returns column 0 of the first row, or defaultValue when there are no rows. A first row
        /// whose cell is NULL returns null, not the default.
        /// </summary>
        public static string ExecuteQueryForString(string query, string[] parameters = null, string defaultValue = null, string connectionString = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                ReadSingleString,
                defaultValue,
                connectionString);
        }

        /// <summary>
        /// Same as ExecuteQueryForStringColumn, run against the main database.
        /// </summary>
        public static string[] ExecuteQueryForStrings(string query, string[] parameters)
        {
            return ExecuteQueryForStringColumn(query, parameters, null);
        }

        /// <summary>
        /// Collects column 0 of every row in read order. An empty result gives an empty array, and
        /// NULL cells become null entries.
        /// </summary>
        public static string[] ExecuteQueryForStringColumn(string query, string[] parameters = null, string connectionString = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                ReadStringColumn,
                null,
                connectionString);
        }
        
        /// <summary>
        /// Returns each row as a list of all its columns as text; for example, two rows of three
        /// columns give two inner lists of three items each.
        /// </summary>
        public static List<List<string>> ExecuteQueryForResult(string query, string[] parameters = null, string connectionString = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                ReadResult,
                null,
                connectionString);
        }

        /// <summary>
        /// Reads every column of the first row only, on the main database. No rows gives an empty
        /// array.
        /// </summary>
        public static string[] ExecuteQueryForStringRow(string query, string[] parameters = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                ReadStringRow,
                null);
        }

        /// <summary>
        /// The nullable default is boxed as the user object. With no rows and no default,
        /// ReadSingleInt throws ArgumentNullException, which the private ExecuteQuery logs and
        /// rethrows.
        /// </summary>
        public static int ExecuteQueryForInteger(string query, string[] parameters = null, int? defaultValue = null)
        {
            return DbUtility.ExecuteQuery(query, parameters,
                ReadSingleInt,
                defaultValue);
        }

        /// <summary>
        /// Same flow as ExecuteQueryForInteger, but it parses a long, so values above int.MaxValue
        /// fit.
        /// </summary>
        public static long ExecuteQueryForLong(string query, string[] parameters = null, long? defaultValue = null)
        {
            return DbUtility.ExecuteQuery(query, parameters,
                ReadSingleLong,
                defaultValue);
        }

        /// <summary>
        /// Returns the reader's RecordsAffected value, which counts rows changed by INSERT, UPDATE
        /// or DELETE statements in the batch.
        /// </summary>
        public static int ExecuteQueryForUpdate(string query, string[] parameters = null, string connectionString = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                ReadRowsUpdated,
                null,
                connectionString);
        }

        /// <summary>
        /// Reads column 0 of every row the statement returns, as a string[] boxed to object. Here
        /// the connection string is the first parameter, while the other helpers take it last and
        /// as optional.
        /// </summary>
        public static object ExecuteQueryForUpdateWithResult(string ConnectionString, string query, string[] parameters = null)
        {
            return DbUtility.ExecuteQuery(query,
                 parameters,
                 ReadRowsUpdatedWithResult,
                 null,
                 ConnectionString);
        }

        /// <summary>
        /// True when the query returns at least one row; only that first row is read.
        /// </summary>
        public static bool ExecuteQueryForAnyResult(string query, string[] parameters = null)
        {
            return DbUtility.ExecuteQuery(query,
                parameters,
                HasResults,
                null);
        }

        static string ReadSingleString(OdbcDataReader DBreader, object UserObject)
        {
            if (DBreader.Read())
            {
                return DbUtility.ReadDbColumn(DBreader, 0);
            }
            // When there is no row, the user object that ExecuteQueryForString supplies as
            // defaultValue is returned; a non-string user object gives null.
            return (UserObject as string);//Return default value
        }

        static string[] ReadStringColumn(OdbcDataReader DBreader, object UserObject)
        {
            List<string> data = new List<string>();
            while (DBreader.Read())
            {
                data.Add(DbUtility.ReadDbColumn(DBreader, 0));
            }
            return data.ToArray();
        }

        static List<List<string>> ReadResult(OdbcDataReader DBreader, object UserObject)
        {
            List<List<string>> data = new List<List<string>>();
            while (DBreader.Read())
            {
                List<string> list = new List<string>();
                for (int i = 0; i < DBreader.FieldCount; i++)
                {
                    list.Add(DbUtility.ReadDbColumn(DBreader, i));
                }
                data.Add(list);
            }
            return data;
        }

        static string[] ReadStringRow(OdbcDataReader DBreader, object UserObject)
        {
            List<string> data = new List<string>();
            if (DBreader.Read())
            {
                for (int i = 0; i < DBreader.FieldCount; i++)
                {
                    data.Add(DbUtility.ReadDbColumn(DBreader, i));
                }
            }
            return data.ToArray();
        }

        static int ReadSingleInt(OdbcDataReader DBreader, object UserObject)
        {
            if (DBreader.Read())
            {
                // The cell arrives as text, so int.Parse rebuilds the number. A NULL cell gives a
                // null string, which makes int.Parse throw ArgumentNullException, and text such as
                // 12.5 throws FormatException.
                return int.Parse(DbUtility.ReadDbColumn(DBreader, 0));
            }
            if (UserObject == null)
            {
                throw new ArgumentNullException();
            }
            // A boxed int? that had a value arrives as a boxed int, which the as cast recovers. A
            // boxed value of another type, such as a long, becomes null here and is rejected
            // below.
            int? defaultValue = UserObject as Nullable<int>;
            if (!defaultValue.HasValue)
            {
                throw new ArgumentNullException();
            }
            return defaultValue.Value;
        }

        static long ReadSingleLong(OdbcDataReader DBreader, object UserObject)
        {
            if (DBreader.Read())
            {
                return long.Parse(DbUtility.ReadDbColumn(DBreader, 0));
            }
            if (UserObject == null)
            {
                throw new ArgumentNullException();
            }
            // Only a boxed long gets through this cast; a boxed int ends in ArgumentNullException.
            long? defaultValue = UserObject as Nullable<long>;
            if (!defaultValue.HasValue)
            {
                throw new ArgumentNullException();
            }
            return defaultValue.Value;
        }

        /// <summary>
        /// Same logic as ReadStringColumn, reached through ExecuteQueryForUpdateWithResult.
        /// </summary>
        static string[] ReadRowsUpdatedWithResult(OdbcDataReader DBreader, object UserObject)
        {
            List<string> data = new List<string>();
            while (DBreader.Read())
            {
                data.Add(DbUtility.ReadDbColumn(DBreader, 0));
            }
            return data.ToArray();
        }

        static int ReadRowsUpdated(OdbcDataReader DBreader, object UserObject)
        {
            // Reads no rows and returns the reader's RecordsAffected value directly.
            return DBreader.RecordsAffected;
        }

        static bool HasResults(OdbcDataReader DBreader, object UserObject)
        {
            return DBreader.Read();
        }

        /// <summary>
        /// ODBC binds by position, so the parameter name is left empty. A null value is mapped to
        /// DBNull.Value so that its marker is bound to SQL NULL.
        /// </summary>
        static void AddDbParameterToCommand(OdbcCommand DbCommand, object Parameter)
        {
            if (Parameter == null)
            {
                DbCommand.Parameters.AddWithValue(string.Empty, DBNull.Value);
                return;
            }
            DbCommand.Parameters.AddWithValue(string.Empty, Parameter);
        }

        /// <summary>
        /// Converts one cell to text. SQL NULL gives null, binary columns are decoded as UTF-8,
        /// char-array columns become a string, and every other type uses ToString, which for dates
        /// and numbers follows the current culture. An empty byte or char array also gives null,
        /// not an empty string.
        /// </summary>
        public static string ReadDbColumn(OdbcDataReader DbReader, int col)
        {
            if (DbReader.IsDBNull(col))
            {
                return null;
            }
            else
            {
                Type fieldType = DbReader.GetFieldType(col);
                object resultData = null;
                if (fieldType == typeof(byte[]))
                {
                    byte[] result = (DbReader[col] as byte[]);
                    if (result != null && result.Length != 0)
                    {
                        resultData = Encoding.UTF8.GetString(result, 0, result.Length);
                    }
                }
                else if (fieldType == typeof(char[]))
                {
                    char[] result = (DbReader[col] as char[]);
                    if (result != null && result.Length != 0)
                    {
                        resultData = new string(result);
                    }
                }
                else
                {
                    resultData = DbReader[col];
                }

                return (resultData == null ? null : resultData.ToString());
            }
        }
        /// <summary>
        /// Unlike ReadDbColumn, this keeps the native DateTime. GetDateTime throws if the column
        /// does not hold a date type.
        /// </summary>
        public static DateTime? ReadDateDbColumn(OdbcDataReader DbReader, int col)
        {
            if (DbReader.IsDBNull(col))
            {
                return null;
            }
            else
            {
                return DbReader.GetDateTime(col);
            }
        }
    }
}
