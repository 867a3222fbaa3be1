/*
 * Tests for three device helpers: the local SQLite-style database, file-backed app settings and
 * the file picker's type filter. LocalDatabaseTests points the static database constants at a new
 * temporary folder for each test, and its Dispose disconnects before deleting that folder.
 * AppSettingsTests redirects XDG_DATA_HOME to a temporary folder for each test and restores the
 * old value afterwards. xUnit builds a new test-class instance per test, so each test gets its own
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelnoTra.Hybrid.Android.Essentials;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Essentials;
using Xunit;

namespace CalnoMex.Tests.Essentials
{
    public class LocalDatabaseTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("calnomex-db").FullName;
        /// <summary>
        /// This field initializer runs before the constructor body, so the database object exists
        /// before the path and name constants below are set.
        /// </summary>
        private readonly LocalDatabase db = new LocalDatabase();

        public LocalDatabaseTests()
        {
            // These constants are static, so they affect every LocalDatabase in the process, not
            // only this test's instance.
            Constants.WORKING_LOCAL_DATA_PATH = folder;
            Constants.LOCAL_DATABASE_NAME = "test.db";
        }

        public void Dispose()
        {
            // Disconnecting first releases the open database file so that the recursive delete can
            // remove it.
            db.Disconnect();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The name must match LOCAL_DATABASE_NAME. The tests treat even an empty file as an
        /// existing database, which reports version 0 once connected.
        /// </summary>
        private void CreateDatabaseFile() => File.WriteAllBytes(Path.Combine(folder, "test.db"), new byte[0]);

        /// <summary>
        /// With no extra arguments the parameter list is empty. A single bare null argument would
        /// be taken as the params array itself, and ToList would then throw.
        /// </summary>
        private static QueryObject Query(string sql, params object[] args) => new QueryObject { QueryString = sql, QueryParams = args.ToList() };

        [Fact]
        public void ConnectsOnlyWhenTheDatabaseFileExists()
        {
            // Before the file exists there is no connection, and the version reads as -1 rather
            // than 0.
            Assert.False(db.IsLocalDatabaseExisted());
            Assert.False(db.HasConnection());
            Assert.Equal(-1, db.GetDatabaseVersion());
            CreateDatabaseFile();
            db.ReInitInstance();
            Assert.True(db.HasConnection());
            Assert.Equal(0, db.GetDatabaseVersion());
        }

        [Fact]
        public void GetListAndGetOneMapEveryStorageClass()
        {
            CreateDatabaseFile();
            db.ExecuteNonQuery(Query("CREATE TABLE t (s TEXT, i INTEGER, f REAL, b BLOB, n TEXT)"));
            // 5000000000 is beyond the int range, so this checks that 64-bit integers are stored
            // whole. The null parameter is stored as SQL NULL.
            db.ExecuteNonQuery(Query("INSERT INTO t VALUES (?, ?, ?, ?, ?)", "text", 5000000000L, 1.5, new byte[] { 1, 2 }, null));
            db.ExecuteNonQuery(Query("INSERT INTO t VALUES ('other', 1, 0.5, NULL, NULL)"));

            // Descending order on i puts the 5000000000 row first and the row with i = 1 second.
            var rows = db.GetList(Query("SELECT * FROM t ORDER BY i DESC")).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(2, rows.Count);
            // Values come back in column order: INTEGER as long, REAL as double, BLOB as byte[]
            // and NULL as null. xUnit compares the byte arrays element by element.
            Assert.Equal(new object[] { "text", 5000000000L, 1.5, new byte[] { 1, 2 }, null }, rows[0].Values);
            Assert.Equal("other", rows[1]["s"]);
            var one = (IDictionary<string, object>)db.GetOne(Query("SELECT i, n FROM t WHERE i = ?", 5000000000L));
            Assert.Equal(new object[] { 5000000000L, null }, one.Values);
            // A query that matches nothing gives an empty list from GetList but null from GetOne.
            Assert.Empty(db.GetList(Query("SELECT * FROM t WHERE s = ?", "none")));
            Assert.Null(db.GetOne(Query("SELECT * FROM t WHERE s = ?", "none")));
        }

        [Fact]
        public void GetOneBindsEachParameterKind()
        {
            CreateDatabaseFile();
            var guid = Guid.NewGuid();
            // Each "? AS cN" placeholder returns its bound parameter unchanged, with no table
            // column to apply type conversion.
            var bound = (IDictionary<string, object>)db.GetOne(new QueryObject
            {
                QueryString = "SELECT " + string.Join(", ", Enumerable.Range(0, 14).Select(i => "? AS c" + i)),
                QueryParams = new List<object> { null, 7, (byte)4, 5000000000L, 6u, true, 2.5, 0.5f, 1.25m, "x", new byte[] { 3 }, new DateTime(2024, 5, 6, 7, 8, 9, 123), TimeSpan.FromMinutes(90), guid }
            });
            // Every integral value and the bool come back as long, so true reads as 1. Float and
            // decimal come back as double. DateTime becomes ISO-style text with milliseconds, the
            // 90-minute TimeSpan becomes "01:30:00", and the Guid becomes its ToString text.
            Assert.Equal(new object[] { null, 7L, 4L, 5000000000L, 6L, 1L, 2.5, 0.5, 1.25, "x", new byte[] { 3 }, "2024-05-06T07:08:09.123", "01:30:00", guid.ToString() }, bound.Values);
        }

        [Fact]
        public void ExecutesStatementsAndKeepsOnlyCommittedTransactions()
        {
            CreateDatabaseFile();
            db.ExecuteNonQuery(Query("CREATE TABLE t (v INTEGER)"));
            db.BeginTransaction();
            Assert.True(db.HasTransaction());
            // ExecuteNonQuery returns the number of affected rows, which is 1 for a single-row
            // insert.
            Assert.Equal(1, db.ExecuteNonQuery(Query("INSERT INTO t VALUES (?)", 1)));
            db.CommitTransaction();
            db.BeginTransaction();
            Assert.Equal(1, db.ExecuteNonQuery(Query("INSERT INTO t VALUES (2)")));
            db.RollbackTransaction();
            Assert.False(db.HasTransaction());
            // ExecuteScalar returns text. The count is "1" because only the committed insert
            // survives the rollback.
            Assert.Equal("1", db.ExecuteScalar(Query("SELECT count(*) FROM t")));
            Assert.Equal("1", db.ExecuteScalar(Query("SELECT v FROM t WHERE v < ?", 5)));
        }
    }

    public class AppSettingsTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("calnomex-settings").FullName;
        /// <summary>
        /// Setting this value back in Dispose removes the variable again when it was unset (null)
        /// before the test.
        /// </summary>
        private readonly string previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly AppSettings settings = new AppSettings();

        public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previousDataHome);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EachTypeReadsBackFromTheDataFolder()
        {
            var guid = Guid.NewGuid();
            var date = new DateTime(2024, 1, 2, 3, 4, 5, 6, DateTimeKind.Utc);
            // The third argument names the settings file, so every value in this test shares the
            // file "f".
            settings.AddOrUpdateValue("bool", true, "f");
            settings.AddOrUpdateValue("double", 0.1, "f");
            settings.AddOrUpdateValue("guid", guid, "f");
            settings.AddOrUpdateValue("date", date, "f");
            settings.AddOrUpdateValue("float", 0.3f, "f");
            settings.AddOrUpdateValue("int", -7, "f");
            // The non-ASCII character checks that text survives the write and read unchanged.
            settings.AddOrUpdateValue("string", "blå", "f");
            settings.AddOrUpdateValue("long", 5000000000L, "f");
            // This decimal has 20 significant digits, more than a double can hold, so an exact
            // match shows decimals are not stored through a double.
            settings.AddOrUpdateValue("decimal", 1.2345678901234567890m, "f");

            // Another data folder holds none of them, so they live in the folder's files.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(folder, "other"));
            // This same instance finds nothing under the other folder, which shows that lookups
            // follow the variable's current value.
            Assert.False(settings.Contains("int", "f"));
            Assert.Equal(42, settings.GetValueOrDefault("int", 42, "f"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);

            // A fresh instance has no values of its own in memory, so each of the reads below must
            // come from the files.
            var fresh = new AppSettings();
            Assert.True(fresh.GetValueOrDefault("bool", false, "f"));
            Assert.Equal(0.1, fresh.GetValueOrDefault("double", 0.0, "f"));
            Assert.Equal(guid, fresh.GetValueOrDefault("guid", Guid.Empty, "f"));
            Assert.Equal(date, fresh.GetValueOrDefault("date", DateTime.MinValue, "f"));
            // DateTime equality compares ticks only, so Kind needs its own check.
            Assert.Equal(DateTimeKind.Utc, fresh.GetValueOrDefault("date", DateTime.MinValue, "f").Kind);
            Assert.Equal(0.3f, fresh.GetValueOrDefault("float", 0f, "f"));
            Assert.Equal(-7, fresh.GetValueOrDefault("int", 0, "f"));
            Assert.Equal("blå", fresh.GetValueOrDefault("string", "", "f"));
            Assert.Equal(5000000000L, fresh.GetValueOrDefault("long", 0L, "f"));
            Assert.Equal(1.2345678901234567890m, fresh.GetValueOrDefault("decimal", 0m, "f"));
        }

        [Fact]
        public void RemoveAndClearTouchOneFileOnly()
        {
            settings.AddOrUpdateValue("k", 1, "a");
            settings.AddOrUpdateValue("k", 2, "b");
            settings.AddOrUpdateValue("j", 3, "b");
            // Omitting the file name writes to the default file, which stays separate from "a" and
            // "b".
            settings.AddOrUpdateValue("k", 4);
            settings.Remove("k", "a");
            Assert.False(settings.Contains("k", "a"));
            Assert.True(settings.Contains("k", "b"));
            settings.Clear("b");
            Assert.False(settings.Contains("k", "b") || settings.Contains("j", "b"));
            // The default file still holds 4 after the Remove on "a" and the Clear on "b".
            Assert.Equal(4, settings.GetValueOrDefault("k", 0));
        }
    }

    public class FilePickerTests
    {
        [Fact]
        public void AllowedFileTypesFollowTheFlags()
        {
            var picker = new FilePicker();
            // Flags map to MIME patterns. ImageAndPdf yields both patterns in this order, and Any
            // yields an empty array.
            Assert.Equal(new[] { "image/*" }, picker.GetAllowedFileTypes(FileTypes.Image));
            Assert.Equal(new[] { "image/*", "application/pdf" }, picker.GetAllowedFileTypes(FileTypes.ImageAndPdf));
            Assert.Empty(picker.GetAllowedFileTypes(FileTypes.Any));
        }
    }
}
