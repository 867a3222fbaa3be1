/*
 * Holds the single process-wide SQLite connection to the local database file named by Constants.
 * GetInstance opens the instance lazily and only when the file already exists, so callers get null
 * until it does. ReInitInstance and Disconnect roll back an open transaction and dispose the
 * connection before clearing the instance. BindParameter converts .NET values to SQLite bindings
 * for the raw statements that LocalDatabase prepares.
 */
using BelnoTra.Hybrid.Enums;
using SQLite;
using SQLitePCL;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class SqliteDatabase
    {
        /// <summary>
        /// Set right after the instance is constructed and disposed when the instance is cleared.
        /// </summary>
        public SQLiteConnection Connection;

        private static SqliteDatabase _instance = null;
        private static IntPtr NegativePointer = new IntPtr(-1);

        /// <summary>
        /// Synchronized locks on the type, so concurrent first calls cannot open two connections;
        /// GetInstance holds the same lock when it calls in here.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void InitializeLocalDatabase()
        {
            if (_instance == null && File.Exists(Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME)))
            {
                _instance = new SqliteDatabase();
                // FullMutex lets SQLite serialize use of the connection across threads. The final
                // false keeps sqlite-net from storing DateTime as ticks, in line with the text
                // binding that LocalDatabase uses.
                _instance.Connection = new SQLiteConnection(
                    Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME), 
                    SQLiteOpenFlags.Create | 
                        SQLiteOpenFlags.ReadWrite | 
                        SQLiteOpenFlags.FullMutex,
                    false);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static SqliteDatabase GetInstance()
        {
            if (_instance == null)
            {
                InitializeLocalDatabase();
            }
            return _instance;
        }

        /// <summary>
        /// Returns the new instance, or null when the database file no longer exists.
        /// </summary>
        public static SqliteDatabase ReInitInstance()
        {
            if (_instance != null)
            {
                // A transaction still open is rolled back before dispose, so its uncommitted
                // changes are lost.
                if (_instance.Connection.IsInTransaction)
                {
                    _instance.Connection.Rollback();
                }
                _instance.Connection.Dispose();
                _instance = null;
            }
            InitializeLocalDatabase();
            return _instance;
        }

        public static void Disconnect()
        {
            if (_instance != null)
            {
                if (_instance.Connection.IsInTransaction)
                {
                    _instance.Connection.Rollback();
                }
                _instance.Connection.Dispose();
                _instance = null;
            }

        }

        /// <summary>
        /// Binds one value to a statement's 1-based parameter as sqlite-net stores it: integers and
        /// bool as INTEGER, float, double and decimal as REAL, byte[] as BLOB, string and Guid as TEXT,
        /// DateTime and TimeSpan as ticks or as text.
        /// </summary>
        public static void BindParameter(sqlite3_stmt stmt, int index, object value, bool storeDateTimeAsTicks, string dateTimeStringFormat, bool storeTimeSpanAsTicks)
        {
            switch (value)
            {
                case null: raw.sqlite3_bind_null(stmt, index); break;
                case string text: raw.sqlite3_bind_text(stmt, index, text); break;
                case bool flag: raw.sqlite3_bind_int(stmt, index, flag ? 1 : 0); break;
                // Small integer types use the 32-bit binding. uint joins long and ulong because
                // values such as 4000000000 exceed int range, and a ulong above long.MaxValue
                // makes Convert.ToInt64 throw an OverflowException.
                case sbyte or byte or short or ushort or int: raw.sqlite3_bind_int(stmt, index, Convert.ToInt32(value)); break;
                case uint or long or ulong: raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value)); break;
                // decimal is converted to double, so 0.1m binds as the nearest double rather than
                // an exact decimal.
                case float or double or decimal: raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value)); break;
                // An empty array would bind as NULL, so it is bound as a zero-length blob.
                case byte[] blob when blob.Length == 0: raw.sqlite3_bind_zeroblob(stmt, index, 0); break;
                case byte[] blob: raw.sqlite3_bind_blob(stmt, index, blob); break;
                case DateTime date when storeDateTimeAsTicks: raw.sqlite3_bind_int64(stmt, index, date.Ticks); break;
                case DateTime date: raw.sqlite3_bind_text(stmt, index, date.ToString(dateTimeStringFormat, System.Globalization.CultureInfo.InvariantCulture)); break;
                case TimeSpan span when storeTimeSpanAsTicks: raw.sqlite3_bind_int64(stmt, index, span.Ticks); break;
                // Without ticks, a TimeSpan binds as its default string; for example, 90 minutes
                // binds as 01:30:00.
                case TimeSpan span: raw.sqlite3_bind_text(stmt, index, span.ToString()); break;
                case Guid guid: raw.sqlite3_bind_text(stmt, index, guid.ToString()); break;
                default: throw new NotSupportedException("Cannot bind a value of type " + value.GetType());
            }
        }
    }
}
