/*
 * Tests the page's LocalDatabaseService calls, made through the bridge, against SQLite files built
 * here and read back with separate connections. MakeDatabase, Query and Db are shared with
 * AppEventTests. The first test covers choosing the working database, queries with parameters, and
 * what every call returns after Disconnect. The second test shows when writes to a database in the
 * app's own folder reach the local copy under LocalDataPath.
 */
using System.IO;
using System.Linq;
using BelnoTra.Hybrid.Enums;
using Newtonsoft.Json.Linq;
using SQLite;
using Xunit;

namespace CalnoMex.Tests.App
{
    public class DatabaseServiceTests
    {
        /// <summary>A database as the server or a copy brings it: table Item with row (1, 'bolt', 2.5).</summary>
        internal static string MakeDatabase(string folder, int version = 1)
        {
            // CreateDirectory also returns a folder that already exists. The file name is fixed,
            // and the service is later given either this path or just its folder.
            var path = Path.Combine(Directory.CreateDirectory(folder).FullName, "valvatro_inspect.db");
            using (var db = new SQLiteConnection(path))
            {
                db.Execute("CREATE TABLE Item (Id INTEGER PRIMARY KEY, Name TEXT, Price REAL)");
                db.Execute("INSERT INTO Item VALUES (1, 'bolt', 2.5)");
                // user_version holds the version that GetDatabaseVersion reports; the first test
                // uses 7.
                db.Execute($"PRAGMA user_version = {version}");
            }
            return path;
        }

        /// <summary>
        /// The property names are the ones the service reads from the JSON, and args fill the ?
        /// placeholders in order.
        /// </summary>
        internal static object Query(string sql, params object[] args) => new { QueryString = sql, QueryParams = args };

        /// <summary>
        /// Only the result's Data is returned; tests that check failures call Result directly to
        /// see IsSuccess and ErrorMessage.
        /// </summary>
        internal static JToken Db(AppHarness app, string method, params object[] args) => app.Result("LocalDatabaseService", method, args)["Data"];

        private static int Rows(string path)
        {
            // A separate connection reads what is on disk, apart from the app's own connection.
            using (var db = new SQLiteConnection(path))
                return db.ExecuteScalar<int>("SELECT count(*) FROM Item");
        }

        [Fact]
        public void QueriesRunWithParametersOnTheWorkingDatabaseUntilDisconnect()
        {
            using (var app = AppHarness.Start())
            {
                var folder = Path.Combine(AppHarness.DataHome, "copy");
                var path = MakeDatabase(folder, 7);
                // A file path is accepted, yet GetWorkingDatabaseFilePath returns its folder.
                Assert.True((bool)Db(app, "SetWorkingDatabaseFilePath", path));
                Assert.Equal(folder, (string)Db(app, "GetWorkingDatabaseFilePath"));
                Assert.Equal(7, (int)Db(app, "GetDatabaseVersion"));
                // A folder without the database keeps the working folder.
                Assert.False((bool)Db(app, "SetWorkingDatabaseFilePath", AppHarness.DataHome));
                Assert.Equal(folder, (string)Db(app, "GetWorkingDatabaseFilePath"));

                // The parameters bind in order as (2, 'nut', 0.5), and one row is affected.
                Assert.Equal(1, (int)Db(app, "ExecuteNonQuery", Query("INSERT INTO Item VALUES (?, ?, ?)", 2, "nut", 0.5)));
                // Only bolt (2.5) passes Price > 1; scalar values come back as strings, as the
                // counts do elsewhere.
                Assert.Equal("bolt", (string)Db(app, "ExecuteScalar", Query("SELECT Name FROM Item WHERE Price > ?", 1)));
                var list = (JArray)Db(app, "GetList", Query("SELECT * FROM Item WHERE Id >= ? ORDER BY Id DESC", 1));
                Assert.Equal(new[] { "nut", "bolt" }, list.Select(r => (string)r["Name"]));
                Assert.Equal(0.5, (double)list[0]["Price"]);
                // Rows come back as objects keyed by column, and the integer Id reads as a long.
                Assert.Equal(2, (long)Db(app, "GetOne", Query("SELECT * FROM Item WHERE Name = ?", "nut"))["Id"]);
                // No matching row gives JSON null, not an error.
                Assert.Equal(JTokenType.Null, Db(app, "GetOne", Query("SELECT * FROM Item WHERE Id = ?", 9)).Type);
                // Not the app's own folder: nothing is copied to the local data folder.
                Assert.False(File.Exists(Path.Combine(Constants.LOCAL_DATA_PATH, "valvatro_inspect.db")));

                // After Disconnect the file can be deleted, and its folder, now without a
                // database, is refused.
                Assert.True((bool)Db(app, "Disconnect"));
                File.Delete(path);
                Assert.False((bool)Db(app, "SetWorkingDatabaseFilePath", folder));
                // With no connection, every query and transaction call fails with the same
                // message.
                foreach (var method in new[] { "ExecuteNonQuery", "ExecuteScalar", "GetList", "GetOne", "BeginTransaction", "CommitTransaction", "RollbackTransaction" })
                {
                    // Transaction calls take no arguments; the others get a plain SELECT 1 query.
                    var result = app.Result("LocalDatabaseService", method, method.EndsWith("Transaction") ? new object[0] : new[] { Query("SELECT 1") });
                    Assert.False((bool)result["IsSuccess"]);
                    Assert.Equal("Database connection does not exists!", (string)result["ErrorMessage"]);
                }
            }
        }

        [Fact]
        public void WritesInTheAppsFolderReachTheLocalDatabaseOutsideTransactionsAndOnCommit()
        {
            using (var app = AppHarness.Start())
            {
                // With this relative LocalDataPath, the local copy lives at
                // AppDataFolder/Local/valvatro_inspect.db.
                app.Result("LocalDeviceService", "SetAppSettingValue", "LocalDataPath", "Local");
                MakeDatabase(AppHarness.AppDataFolder);
                var local = Path.Combine(AppHarness.AppDataFolder, "Local", "valvatro_inspect.db");
                // The working folder is the app's own folder, which is the case where writes are
                // copied to the local database.
                Assert.True((bool)Db(app, "SetWorkingDatabaseFilePath", AppHarness.AppDataFolder));

                Db(app, "ExecuteNonQuery", Query("INSERT INTO Item (Id) VALUES (?)", 2));
                // Outside a transaction, the write reaches the local copy at once, giving rows 1
                // and 2.
                Assert.Equal(2, Rows(local));
                Assert.True((bool)Db(app, "BeginTransaction"));
                Db(app, "ExecuteNonQuery", Query("INSERT INTO Item (Id) VALUES (?)", 3));
                // Inside a transaction, the local copy keeps 2 rows until the commit, and then has
                // 3.
                Assert.Equal(2, Rows(local));
                Assert.True((bool)Db(app, "CommitTransaction"));
                Assert.Equal(3, Rows(local));

                Db(app, "BeginTransaction");
                Db(app, "ExecuteNonQuery", Query("INSERT INTO Item (Id) VALUES (?)", 4));
                Assert.True((bool)Db(app, "RollbackTransaction"));
                // After the rollback the working database still has 3 rows, and row 4 is gone.
                Assert.Equal("3", (string)Db(app, "ExecuteScalar", Query("SELECT count(*) FROM Item")));
            }
        }
    }
}
