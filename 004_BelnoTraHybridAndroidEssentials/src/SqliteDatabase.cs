using BelnoTra.Hybrid.Enums;
using SQLite;
using SQLitePCL;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace BelnoTra.Hybrid.Android.Essentials
{
    /// <summary>
    /// Process-wide singleton for the local database connection. It exists only once the database
    /// file is present.
    /// </summary>
    public class SqliteDatabase
    {
        public SQLiteConnection Connection;

        private static SqliteDatabase _instance = null;
        private static IntPtr NegativePointer = new IntPtr(-1);

        public static void InitializeLocalDatabase()
        {
            // The connection is opened only if the file already exists, so the Create flag never
            // makes a new file here. Without the file, _instance stays null.
            if (_instance == null && File.Exists(Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME)))
            {
                _instance = new SqliteDatabase();
                _instance.Connection = new SQLiteConnection(
                    Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME), 
                    SQLiteOpenFlags.Create | 
                        SQLiteOpenFlags.ReadWrite | 
                        SQLiteOpenFlags.FullMutex,
                    false);
            }
        }

        public static SqliteDatabase GetInstance()
        {
            if (_instance == null)
            {
                InitializeLocalDatabase();
            }
            return _instance;
        }

        /// <summary>
        /// Any open transaction is rolled back before disposal, so uncommitted work is discarded.
        /// The method then reopens the connection if the file still exists.
        /// </summary>
        public static SqliteDatabase ReInitInstance()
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
            InitializeLocalDatabase();
            return _instance;
        }

        /// <summary>
        /// Same teardown as ReInitInstance, without reopening. The next GetInstance call reconnects
        /// lazily.
        /// </summary>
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
    }
}
