/*
 * Runs SQL for the hybrid layer against the single shared SqliteDatabase connection. Every method
 * fetches the connection through SqliteDatabase.GetInstance, which returns null while the database
 * file is absent. The existence checks, HasConnection, HasTransaction and GetDatabaseVersion
 * handle that case, while the transaction and query methods then throw. GetList and GetOne bypass
 * sqlite-net's mapping: they step a raw prepared statement, bind parameters through
 * SqliteDatabase.BindParameter and build one ExpandoObject per row from each column's stored type.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System;
using System.Collections.Generic;
using System.Dynamic;
using Xamarin.Essentials;
using static BelnoTra.Hybrid.Android.Essentials.SqliteDatabase;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class LocalDatabase : ILocalDatabase
    {
        /// <summary>
        /// These carry the same numbers as SQLite's fundamental datatype codes.
        /// </summary>
        public const int SQLITE_INTEGER = 1;
        public const int SQLITE_FLOAT = 2;
        public const int SQLITE_BLOB = 4;
        public const int SQLITE_NULL = 5;
        public const int SQLITE_TEXT = 3;


        /// <summary>
        /// GetInstance also tries to open the database, so true means the file exists and a
        /// connection was opened.
        /// </summary>
        public bool IsLocalDatabaseExisted()
        {
            return SqliteDatabase.GetInstance() != null;
        }

        public void ReInitInstance()
        {
            SqliteDatabase.ReInitInstance();
        }

        public void Disconnect()
        {
            SqliteDatabase.Disconnect();
        }

        public int GetDatabaseVersion()
        {
            if (SqliteDatabase.GetInstance() != null)
            {
                return SqliteDatabase.GetInstance().Connection.ExecuteScalar<int>("PRAGMA user_version");
            }
            return -1;
        }

        public bool HasConnection()
        {
            return SqliteDatabase.GetInstance() != null && SqliteDatabase.GetInstance().Connection != null;
        }

        public bool HasTransaction()
        {
            return SqliteDatabase.GetInstance() != null && SqliteDatabase.GetInstance().Connection != null
                                                        && SqliteDatabase.GetInstance().Connection.IsInTransaction;
        }

        /// <summary>
        /// Requires an open database: with no file, GetInstance returns null and this throws a
        /// NullReferenceException. Commit and Rollback have the same precondition.
        /// </summary>
        public void BeginTransaction()
        {
            SqliteDatabase.GetInstance().Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            SqliteDatabase.GetInstance().Connection.Commit();
        }

        public void RollbackTransaction()
        {
            SqliteDatabase.GetInstance().Connection.Rollback();
        }

        public int ExecuteNonQuery(QueryObject query)
        {
            // Parameters are passed positionally in QueryParams order; a null or empty list runs
            // the SQL with no arguments.
            if (query.QueryParams != null && query.QueryParams.Count > 0)
            {
                return SqliteDatabase.GetInstance().Connection.Execute(query.QueryString, query.QueryParams.ToArray());
            }
            else return SqliteDatabase.GetInstance().Connection.Execute(query.QueryString);
        }

        public string ExecuteScalar(QueryObject query)
        {
            if (query.QueryParams != null && query.QueryParams.Count > 0)
            {
                // The first column of the first row is converted to string by sqlite-net.
                return SqliteDatabase.GetInstance().Connection.ExecuteScalar<string>(query.QueryString, query.QueryParams.ToArray());
            }
            else return SqliteDatabase.GetInstance().Connection.ExecuteScalar<string>(query.QueryString);
        }

        public List<object> GetList(QueryObject query)
        {
            // The statement is prepared from the SQL text alone; the loop below fills its
            // placeholders.
            var stmt = SQLite.SQLite3.Prepare2(SqliteDatabase.GetInstance().Connection.Handle, query.QueryString);

            int columnCount = SQLite.SQLite3.ColumnCount(stmt);
            // The statement's own placeholder count drives binding, so QueryParams must hold at
            // least that many values, in placeholder order. Extra values are ignored.
            var parameterCount = SQLitePCL.raw.sqlite3_bind_parameter_count(stmt);
            try
            {

                var list = new List<object>();
                for (int i = 0; i < parameterCount; i++)
                {
                    // SQLite parameter indexes start at 1, hence i + 1. DateTime and TimeSpan
                    // values are bound as text in these settings, matching a connection that does
                    // not store ticks.
                    BindParameter(stmt, i + 1, query.QueryParams[i], false, "yyyy-MM-dd'T'HH:mm:ss.fff", false);
                }

                // Each Step that returns Row yields one result row; the loop ends on Done or any
                // other result code.
                while (SQLite.SQLite3.Step(stmt) == SQLite.SQLite3.Result.Row)
                {
                    IDictionary<string, Object> expObject = new ExpandoObject();
                    for (int i = 0; i < columnCount; i++)
                    {
                        // The type is read per row, so one column can produce different CLR types
                        // across rows. Integer values come back as long, so 5 is returned as 5L,
                        // and Float values come back as double.
                        var colType = SQLite.SQLite3.ColumnType(stmt, i);
                        var colName = SQLite.SQLite3.ColumnName(stmt, i);

                        switch (colType)
                        {
                            case SQLite.SQLite3.ColType.Text:
                                // A later column with the same name overwrites an earlier one in
                                // the row object.
                                expObject[colName] = SQLite.SQLite3.ColumnString(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Integer:
                                expObject[colName] = SQLite.SQLite3.ColumnInt64(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Float:
                                expObject[colName] = SQLite.SQLite3.ColumnDouble(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Blob:
                                expObject[colName] = SQLite.SQLite3.ColumnBlob(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Null:
                                expObject[colName] = null;
                                break;
                            default:
                                throw new Exception(string.Format("Unexpected type encountered in for query {0}", stmt));
                        }
                    }
                    list.Add(expObject);
                }
                return list;
            }
            finally
            {
                if (stmt != null)
                {
                    // Finalizing in finally releases the statement whether the rows were read or
                    // an exception was thrown.
                    SQLite.SQLite3.Finalize(stmt);
                }
            }
        }


        /// <summary>
        /// Uses the same binding and column conversion as GetList, but stops after the first row; a
        /// query with no rows returns null.
        /// </summary>
        public object GetOne(QueryObject query)
        {
            var stmt = SQLite.SQLite3.Prepare2(SqliteDatabase.GetInstance().Connection.Handle, query.QueryString);
            int columnCount = SQLite.SQLite3.ColumnCount(stmt);
            var parameterCount = SQLitePCL.raw.sqlite3_bind_parameter_count(stmt);
            try
            {
                object obj = null;
                for (int i = 0; i < parameterCount; i++)
                {
                    BindParameter(stmt, i + 1, query.QueryParams[i], false, "yyyy-MM-dd'T'HH:mm:ss.fff", false);
                }

                while (SQLite.SQLite3.Step(stmt) == SQLite.SQLite3.Result.Row)
                {
                    IDictionary<string, Object> expObject = new ExpandoObject();
                    for (int i = 0; i < columnCount; i++)
                    {
                        var colType = SQLite.SQLite3.ColumnType(stmt, i);
                        var colName = SQLite.SQLite3.ColumnName(stmt, i);

                        switch (colType)
                        {
                            case SQLite.SQLite3.ColType.Text:
                                expObject[colName] = SQLite.SQLite3.ColumnString(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Integer:
                                expObject[colName] = SQLite.SQLite3.ColumnInt64(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Float:
                                expObject[colName] = SQLite.SQLite3.ColumnDouble(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Blob:
                                expObject[colName] = SQLite.SQLite3.ColumnBlob(stmt, i);
                                break;
                            case SQLite.SQLite3.ColType.Null:
                                expObject[colName] = null;
                                break;
                            default:
                                throw new Exception(string.Format("Unexpected type encountered in for query {0}", stmt));
                        }
                    }
                    obj = expObject;
                    break;
                }
                return obj;
            }
            finally
            {
                if (stmt != null)
                {
                    SQLite.SQLite3.Finalize(stmt);
                }
            }
        }
    }
}
