/*
 * Drives the started app through device events from the test host (NFC taps, the Back key,
 * lifecycle calls) and checks what reaches the page, the dialogs and the database file. The
 * database helpers come from DatabaseServiceTests through the static import. OpenTransaction
 * leaves the app holding an uncommitted insert. AssertDisconnected then uses a second connection
 * to show that the app let the file go and dropped that insert. One test swaps the log writer to
 * read device log lines and puts it back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using AlnoRel.Android;
using Android.App;
using Android.Host;
using Android.OS;
using Android.Webkit;
using BelnoTra.Hybrid.Enums;
using CalnoMex.Android;
using SQLite;
using Xunit;
using static CalnoMex.Tests.App.DatabaseServiceTests;

namespace CalnoMex.Tests.App
{
    public class AppEventTests
    {
        /// <summary>
        /// These are the scripts the bridge ran on the page that call its NFC handler, so the count
        /// is how many tag deliveries the page got.
        /// </summary>
        private static string[] NfcScripts(AppHarness app) => app.WebView.EvaluatedScripts.Where(s => s.Contains("nfcScanComponentReference.onNdefMessageReceived")).ToArray();

        /// <summary>Opens the working database in the app's folder with a write the page has not committed.</summary>
        private static string OpenTransaction(AppHarness app)
        {
            // MakeDatabase puts a one-row database (Id 1) straight into the app's data folder, and
            // that folder is then made the working folder.
            var path = MakeDatabase(AppHarness.AppDataFolder);
            Db(app, "SetWorkingDatabaseFilePath", AppHarness.AppDataFolder);
            Assert.True((bool)Db(app, "BeginTransaction"));
            // Row 2 exists only inside the open transaction and is never committed.
            Db(app, "ExecuteNonQuery", Query("INSERT INTO Item (Id) VALUES (?)", 2));
            return path;
        }

        /// <summary>Another writer gets the file only once the app has let go of it (its transaction rolled back).</summary>
        private static void AssertDisconnected(string path)
        {
            using (var db = new SQLiteConnection(path))
            {
                // A second writer can insert only once the app holds no write lock on the file.
                Assert.Equal(1, db.Execute("INSERT INTO Item (Id) VALUES (3)"));
                // Rows 1 and 3 give a count of 2; if the app's row 2 had been committed, the count
                // would be 3.
                Assert.Equal(2, db.ExecuteScalar<int>("SELECT count(*) FROM Item"));
            }
        }

        /// <summary>Runs a lifecycle method on the UI thread, as Android would (the stand-in has no recreate).</summary>
        private static void Lifecycle(Activity activity, string method, params object[] args) =>
            AndroidHost.RunOnUiThread(() => activity.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(activity, args));

        [Fact]
        public void AnNfcTagReachesThePageOnceWhileListening()
        {
            var log = new List<string>();
            var writer = AndroidHost.LogWriter;
            // Log lines can come from threads other than the test's, so adding to the list and
            // checking it share the list's lock.
            AndroidHost.LogWriter = line => { lock (log) log.Add(line); };
            bool Logged(string line) { lock (log) return log.Contains(line); }
            try
            {
                using (var app = AppHarness.Start())
                {
                    var nfc = app.Result("LocalDeviceService", "CheckNFC")["Data"];
                    // Scanning is only tried after the device reports NFC as both supported and
                    // enabled.
                    Assert.True((bool)nfc["IsSupported"] && (bool)nfc["IsEnabled"]);
                    Assert.True((bool)app.Result("LocalDeviceService", "ScanNFC")["Data"]);
                    Assert.True((bool)app.Result("LocalDeviceService", "StopNFC")["Data"]);
                    // Listening was stopped, so this tap must only be logged as ignored.
                    AndroidHost.TapNfcTag("https://tags.example/1");
                    AppHarness.WaitUntil(() => Logged("[NFC] ignored, not listening: https://tags.example/1"));

                    Assert.True((bool)app.Result("LocalDeviceService", "ScanNFC")["Data"]);
                    AndroidHost.TapNfcTag("https://tags.example/2");
                    // A delivery ends in a script that the WebView evaluates, so the test polls
                    // the evaluated scripts.
                    AppHarness.WaitUntil(() => NfcScripts(app).Length > 0);
                    // There is exactly one NFC script so far, and it carries the tag's text as its
                    // argument.
                    Assert.Contains("onNdefMessageReceived('https://tags.example/2')", Assert.Single(NfcScripts(app)));
                    AndroidHost.TapNfcTag("https://tags.example/3");
                    // A delivered tag ends listening: the next tap is ignored without a new
                    // StopNFC call.
                    AppHarness.WaitUntil(() => Logged("[NFC] ignored, not listening: https://tags.example/3"));
                }
            }
            finally
            {
                // Restoring the writer keeps later tests from logging into this list.
                AndroidHost.LogWriter = writer;
            }
        }

        [Fact]
        public void BackAsksInThePagesWordsAndOnlyOkDisconnectsAndQuits()
        {
            using (var app = AppHarness.Start())
            {
                // No translations are set yet, so the dialog shows its English default captions.
                AndroidHost.Back();
                AppHarness.WaitUntil(() => AndroidHost.OpenDialogs.Length == 1);
                Assert.Equal("Confirm: Do you want to quit the application? [OK] [Cancel]", AndroidHost.OpenDialogs[0]);
                // After Cancel, once the host is idle, the activity is still current, so the app
                // did not quit.
                AndroidHost.ClickDialog(false);
                AndroidHost.WaitForIdle(TimeSpan.FromSeconds(5));
                Assert.Same(app.Activity, AndroidHost.CurrentActivity);

                var path = OpenTransaction(app);
                // These are the keys the quit dialog looks up; its text is built as title,
                // message, then both buttons, as the assertion below shows.
                var captions = new Dictionary<string, string>
                {
                    ["CommonResource.CAPTION_CONFIRM"] = "Xác nhận", ["AppInspect.msgConfirmQuit"] = "Thoát?",
                    ["CommonResource.cmdOk"] = "Đồng ý", ["CommonResource.Cancel"] = "Hủy"
                };
                // ToList turns the dictionary into key-value pairs, which are sent as the Data
                // argument.
                Assert.True((bool)app.Result("LocalDeviceService", "SetTranslations", new { Data = captions.ToList() })["Data"]);
                AndroidHost.Back();
                AppHarness.WaitUntil(() => AndroidHost.OpenDialogs.Length == 1);
                Assert.Equal("Xác nhận: Thoát? [Đồng ý] [Hủy]", AndroidHost.OpenDialogs[0]);
                // OK must both finish the activity, leaving no current one, and roll back the
                // app's open transaction.
                AndroidHost.ClickDialog(true);
                AppHarness.WaitUntil(() => AndroidHost.CurrentActivity == null);
                AssertDisconnected(path);
            }
        }

        [Fact]
        public void StopDisconnectsStartServesAgainAndARecreatedActivityGetsItsPathsBack()
        {
            using (var app = AppHarness.Start())
            using (var http = new HttpClient())
            {
                // The relative LocalDataPath is checked after recreation to sit under the app data
                // folder.
                app.Result("LocalDeviceService", "SetAppSettingValue", "LocalDataPath", "Kept");
                var path = OpenTransaction(app);
                // Stopping must release the database just as quitting does.
                Lifecycle(app.Activity, "OnStop");
                AssertDisconnected(path);
                Lifecycle(app.Activity, "OnStart");
                // Starting again reconnects to the same working file: rows 1 and 3 remain, and the
                // app's uncommitted row 2 is gone.
                Assert.Equal("2", (string)Db(app, "ExecuteScalar", Query("SELECT count(*) FROM Item")));
                // The local web server answers on its fixed port again after OnStart.
                Assert.Contains("<html", http.GetStringAsync("http://127.0.0.1:55551/installer.html").Result);

                // The process is gone and Android recreates MainActivity from its saved state, without the splash.
                AndroidHost.RunOnUiThread(() => app.Activity.Finish());
                // Wait for the old activity to finish before building the new one.
                AndroidHost.WaitForIdle(TimeSpan.FromSeconds(30));
                // A new process starts with these static paths empty, so clearing them makes the
                // recreated activity work them out again itself.
                Constants.LOCAL_DATA_PATH = Constants.TEMP_LOCAL_DATA_PATH = Constants.WORKING_LOCAL_DATA_PATH = Constants.LOCAL_DATABASE_NAME = null;
                var recreated = new MainActivity();
                // Passing a Bundle means saved state is being restored, which is the case where no
                // splash screen is shown.
                Lifecycle(recreated, "OnCreate", new Bundle());
                Lifecycle(recreated, "OnStart");
                // Calls go through the WebView's bridge, so the harness must point at the
                // recreated activity's WebView.
                app.WebView = recreated.FindViewById<WebView>(Resource.Id.aWebView);
                var info = app.Result("LocalDeviceService", "GetShellInfo")["Data"];
                var rows = (string)Db(app, "ExecuteScalar", Query("SELECT count(*) FROM Item"));
                // Values are read before stop and destroy but asserted after them, so a failing
                // assert still leaves the recreated activity shut down.
                Lifecycle(recreated, "OnStop");
                Lifecycle(recreated, "OnDestroy");
                // The kept value "Kept" resolves under the app data folder, while the working and
                // temp paths come back as the app data folder and its Temp subfolder.
                Assert.Equal(Path.Combine(AppHarness.AppDataFolder, "Kept"), (string)info["LocalDataPath"]);
                Assert.Equal(AppHarness.AppDataFolder, (string)info["WorkingDataPath"]);
                Assert.Equal(Path.Combine(AppHarness.AppDataFolder, "Temp"), (string)info["TempDataPath"]);
                Assert.Equal("2", rows);
            }
        }
    }
}
