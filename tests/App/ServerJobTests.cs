/*
 * Drives the app's server-facing jobs against a local test server or a hand-made HTTP listener:
 * installing and upgrading the view, token refresh, retries, file sync through task queues, and
 * user and licence calls. Tests sign in by posting a password grant to the identity endpoint and
 * storing the tokens as app variables under ShellHelper's generated keys, as the page would. All
 * work folders sit under one random temp Root shared by the class. Some tests change static values
 * (HasNewAccessToken, NUMBER_OF_RETRIES) and put them back in finally blocks, because other tests
 * read the same statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using CalnoMex.Shell;
using CalnoMex.Shell.ApiService;
using CalnoMex.Shell.JavascriptService;
using CalnoMex.Stubs.Server;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CalnoMex.Tests.App
{
    public class ServerJobTests
    {
        /// <summary>
        /// Tokens are stored as app variables under these generated keys. Later checks read them
        /// back through LocalDeviceService.AppVariables with the same keys.
        /// </summary>
        static readonly string AccessKey = ShellHelper.GenerateLocalKey("AccessToken"), RefreshKey = ShellHelper.GenerateLocalKey("RefreshToken");

        /// <summary>
        /// Computed once per test run, so every test in the class writes into the same random
        /// folder and separate tests must use different subfolder names.
        /// </summary>
        static readonly string Root = Path.Combine(Path.GetTempPath(), "calnomex-jobs-" + Guid.NewGuid().ToString("N"));

        static string Folder(string name)
        {
            var path = Path.Combine(Root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Random bytes barely compress, so the file keeps nearly its full size inside a zip. The
        /// bytes are returned for later byte-for-byte checks.
        /// </summary>
        static byte[] RandomFile(string path, int size)
        {
            var bytes = new byte[size];
            Random.Shared.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return bytes;
        }

        /// <summary>Signs in at the identity stand-in and stores the tokens as the page does.</summary>
        static JObject SignIn(AppHarness app, string company = "")
        {
            using var http = new HttpClient();
            // An empty company sends request_company_id as an empty value.
            // ExpiredTokenIsRefreshedForItsCompanySavedAndSentToThePageOnce passes "7" and checks
            // that the refreshed token keeps it.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = "inspector", ["password"] = "inspect123", ["request_company_id"] = company });
            var tokens = JObject.Parse(http.PostAsync(app.Server.IdentityUrl + "/connect/token", form).Result.Content.ReadAsStringAsync().Result);
            app.Result("LocalDeviceService", "SetAppVariable", AccessKey, (string)tokens["access_token"]);
            app.Result("LocalDeviceService", "SetAppVariable", RefreshKey, (string)tokens["refresh_token"]);
            return tokens;
        }

        /// <summary>
        /// The tests rewrite this file between calls and see the result change, so the server reads
        /// version.json on each request.
        /// </summary>
        static void WriteVersion(string viewFolder, string view, string minimumShell) =>
            File.WriteAllText(Path.Combine(viewFolder, "version.json"), $"{{\"ViewVersion\":\"{view}\",\"MinimumShellVersion\":\"{minimumShell}\"}}");

        /// <summary>A view folder for the server stand-in: installer, index.html, big.bin of random bytes.</summary>
        static string ServerView(string name, int bigSize)
        {
            var view = Folder(name);
            Directory.CreateDirectory(Path.Combine(view, "app"));
            // The real installer page is copied in, so UpgradeViewEngine has a page to go back to.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "view", "installer.html"), Path.Combine(view, "installer.html"), true);
            File.WriteAllText(Path.Combine(view, "app", "index.html"), "<html><head></head><body>view 2</body></html>");
            RandomFile(Path.Combine(view, "app", "big.bin"), bigSize);
            WriteVersion(view, "2.1.0.0", "1.0.0.0");
            return view;
        }

        [Fact]
        public void ViewOfSeveralChunksInstallsByteForByteAndUpgradeLevelsFollowTheServer()
        {
            // 250,000 random bytes keep the packed view near that size. The test name counts that
            // as several chunks.
            var view = ServerView("server-view", 250_000);
            using (var app = AppHarness.Start(options: new StubServerOptions { Port = 0, ViewFolder = view }))
            {
                Assert.True((bool)app.Result("LocalDeviceService", "DownloadViewEngine")["Data"]);
                // Installation ends by moving the web view to the installed index page.
                AppHarness.WaitUntil(() => app.WebView.Url.EndsWith("/index.html"));
                // Download progress reaches the page as updatePercentage script calls.
                Assert.Contains(app.WebView.EvaluatedScripts, s => s.StartsWith("updatePercentage("));
                Assert.Equal(File.ReadAllBytes(Path.Combine(view, "app", "big.bin")), File.ReadAllBytes(Path.Combine(AppHarness.AppDataFolder, "ViewEngine", "big.bin")));
                Assert.Equal("2.1.0.0", ShellHelper.GetViewVersion());
                Assert.Equal("1.0.0.0", ShellHelper.GetPreviousShellVersion());

                Assert.Equal(0, (int)app.Result("LocalDeviceService", "CheckUpgradeLevel")["Data"]);
                WriteVersion(view, "2.2.0.0", "1.0.0.0");
                Assert.Equal(1, (int)app.Result("LocalDeviceService", "CheckUpgradeLevel")["Data"]);
                WriteVersion(view, "2.2.0.0", "1.0.0.1");
                Assert.Equal(2, (int)app.Result("LocalDeviceService", "CheckUpgradeLevel")["Data"]);
                // A version that is no Version still installs, and the stored one stays.
                WriteVersion(view, "2.3-beta", "1.0.0.0");
                Assert.True((bool)app.Result("LocalDeviceService", "DownloadViewEngine")["Data"]);
                Assert.Equal("2.1.0.0", ShellHelper.GetViewVersion());

                Assert.True((bool)app.Result("LocalDeviceService", "UpgradeViewEngine")["Data"]);
                // UpgradeViewEngine sends the web view back to the installer page.
                AppHarness.WaitUntil(() => app.WebView.Url.EndsWith("/installer.html"));
            }
        }

        [Fact]
        public void ViewEndingOnAChunkBoundaryInstallsWithoutError()
        {
            var view = ServerView("boundary-view", 110_000);
            var random = File.ReadAllBytes(Path.Combine(view, "app", "big.bin"));
            // Resizes big.bin until the packed archive is exactly 102400 bytes long. Each pass
            // zips the files the way the server does and then changes the size by the shortfall.
            // For example, if 100,000 bytes pack to slightly more than 100,000, the next pass adds
            // the difference up to 102400. An overshoot gives a negative step, which shrinks the
            // file. Random content makes the zip track the file size almost one for one, so the
            // loop settles.
            for (long size = 100_000, zipped = 0; zipped != 102400; size += 102400 - zipped)
            {
                File.WriteAllBytes(Path.Combine(view, "app", "big.bin"), random.Take((int)size).ToArray());
                using var ms = new MemoryStream();
                // leaveOpen is true so ms.Length can be read after the archive is disposed.
                // Disposing it is what writes the central directory and gives the final length.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))   // packed as the stand-in packs the view
                    foreach (var file in Directory.GetFiles(Path.Combine(view, "app")).OrderBy(f => f, StringComparer.Ordinal))
                        zip.CreateEntryFromFile(file, Path.GetFileName(file));
                zipped = ms.Length;
            }
            using (var app = AppHarness.Start(options: new StubServerOptions { Port = 0, ViewFolder = view }))
            {
                Assert.True((bool)app.Result("LocalDeviceService", "DownloadViewEngine")["IsSuccess"]);
                AppHarness.WaitUntil(() => app.WebView.Url.EndsWith("/index.html"));
            }
        }

        [Fact]
        public void ExpiredTokenIsRefreshedForItsCompanySavedAndSentToThePageOnce()
        {
            // Builds a working database with user_version 1 and a LocalUserSettings table, so the
            // refreshed token has somewhere to be saved.
            var db = Folder("token-db");
            using (var sqlite = new SQLite.SQLiteConnection(Path.Combine(db, "valvatro_inspect.db")))
            {
                sqlite.Execute("PRAGMA user_version=1");
                sqlite.Execute("CREATE TABLE LocalUserSettings(SettingKey TEXT PRIMARY KEY, SettingValue TEXT)");
            }
            // The try/finally is the body of the using, so the static flag is reset before the app
            // is disposed.
            using (var app = AppHarness.Start(options: new StubServerOptions { Port = 0, TokenLifetimeSeconds = 1 }))
            try
            {
                Assert.True((bool)app.Result("LocalDatabaseService", "SetWorkingDatabaseFilePath", db)["Data"]);
                var old = SignIn(app, "7");
                // Waits 2.5 s against a token lifetime of 1 s, so the stored access token has
                // expired.
                Thread.Sleep(2500);

                // A refresh token the server does not know makes the refresh fail. The server's
                // 400 and its message reach the caller unchanged.
                app.Result("LocalDeviceService", "SetAppVariable", RefreshKey, "unknown");
                var refused = app.Result("SyncDataService", "GetLogonUserInfo");
                Assert.False((bool)refused["IsSuccess"]);
                Assert.Equal(400, (int)refused["ErrorCode"]);
                Assert.Contains("Unknown refresh token", (string)refused["ErrorMessage"]);

                app.Result("LocalDeviceService", "SetAppVariable", RefreshKey, (string)old["refresh_token"]);
                var info = app.Result("SyncDataService", "GetLogonUserInfo");
                // The refreshed token still carries company 7 from the sign-in.
                Assert.Equal("7", (string)info["Data"]["company_id"]);
                string access = (string)info["NewAccessToken"], refresh = (string)info["NewRefreshToken"];
                Assert.NotEqual((string)old["access_token"], access);
                Assert.Equal(access, LocalDeviceService.AppVariables[AccessKey]);
                Assert.Equal(refresh, LocalDeviceService.AppVariables[RefreshKey]);
                // The page is told through onRefreshedToken, with the refresh token first and the
                // access token second.
                Assert.Contains(app.WebView.EvaluatedScripts, s => s.Contains($"window.appComponentReference.onRefreshedToken('{refresh}','{access}')"));
                var saved = app.Result("LocalDatabaseService", "GetList", new { QueryString = "SELECT SettingKey, SettingValue FROM LocalUserSettings ORDER BY SettingKey" })["Data"];
                Assert.Contains($"{RefreshKey}={refresh}", saved.Select(r => $"{r["SettingKey"]}={r["SettingValue"]}"));

                // A third call within the new token's lifetime reports no new token, so the page
                // is told only once.
                Assert.Null((string)app.Result("SyncDataService", "GetLogonUserInfo")["NewAccessToken"]);
            }
            finally { BaseJavascriptService.HasNewAccessToken = false; }
        }

        [Fact]
        public void EnabledRefreshCredentialLogsOnWithThePasswordOnce()
        {
            using (var app = AppHarness.Start(options: new StubServerOptions { Port = 0, TokenLifetimeSeconds = 1 }))
            try
            {
                SignIn(app);
                // With refresh credentials on, an unknown refresh token on an expired session
                // leads to a new logon with the stored password instead of an error.
                Assert.True((bool)app.Result("RefreshCredentialService", "EnableRefreshCredential")["Data"]);
                Assert.True(RefreshCredentialService.IsEnableRefreshCredential);
                app.Result("LocalDeviceService", "SetAppVariable", RefreshKey, "unknown");
                Thread.Sleep(2500);

                var info = app.Result("SyncDataService", "GetLogonUserInfo");
                Assert.Equal("inspector", (string)info["Data"]["username"]);
                Assert.NotNull((string)info["NewAccessToken"]);
                // The flag turns itself off after one password logon.
                Assert.False(RefreshCredentialService.IsEnableRefreshCredential);
            }
            finally { BaseJavascriptService.HasNewAccessToken = false; }
        }

        [Fact]
        public void TransientAnswersAreRetriedAndLastingOnesFailWithTheServerMessage()
        {
            // Binds to port 0 to get a free port from the OS, then frees it for the HttpListener.
            // Another process could take the port in between.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            int versionCalls = 0, failStatus = 0;
            var serving = new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch (HttpListenerException) { return; }
                    var isVersion = ctx.Request.Url.AbsolutePath.EndsWith("/settings/view-version");
                    // Paths other than the version path always get 200. On the version path a set
                    // failStatus wins; otherwise calls 1 and 2 get 503 and call 3 gets 200. That
                    // is why versionCalls ends at 3. Once failStatus is set, the counter is not
                    // incremented again.
                    var status = !isVersion ? 200 : failStatus != 0 ? failStatus : ++versionCalls <= 2 ? 503 : 200;
                    var body = Encoding.UTF8.GetBytes(status == 200 ? "{\"ViewVersion\":\"9.0.0.0\",\"MinimumShellVersion\":\"1.0.0.0\"}" : "gateway down");
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
            }) { IsBackground = true };
            serving.Start();
            using (var app = AppHarness.Start())
            try
            {
                // Sends the service calls to the local listener under an "api-inspect" path
                // prefix.
                Environment.SetEnvironmentVariable("CALNOMEX_SERVICE_URL", url + "api-inspect");
                Assert.Equal(1, (int)app.Result("LocalDeviceService", "CheckUpgradeLevel")["Data"]);
                Assert.Equal(3, versionCalls);

                failStatus = 502;
                // NUMBER_OF_RETRIES is a static on the generic type, so it holds for every
                // settings call. Setting it to 1 keeps the lasting 502 from being tried many
                // times, and the finally block puts back 5.
                BaseApiService<ISettingsApiService>.NUMBER_OF_RETRIES = 1;
                var failed = app.Result("LocalDeviceService", "CheckUpgradeLevel");
                Assert.False((bool)failed["IsSuccess"]);
                // For a lasting failure, the response body is passed on after "Server error: " and
                // the HTTP status becomes ErrorCode.
                Assert.Equal("Server error: gateway down", (string)failed["ErrorMessage"]);
                Assert.Equal(502, (int)failed["ErrorCode"]);
            }
            finally
            {
                BaseApiService<ISettingsApiService>.NUMBER_OF_RETRIES = 5;
                listener.Close();
            }
        }

        [Fact]
        public void SyncRoundTripPacksUploadedFilesAndFolderTreeAndStopsAQueue()
        {
            var local = Folder("sync-up");
            var big = RandomFile(Path.Combine(local, "big.bin"), 250_000);
            var docs = Path.Combine(local, "docs");
            Directory.CreateDirectory(Path.Combine(docs, "sub"));
            File.WriteAllText(Path.Combine(docs, "a.txt"), "a");
            File.WriteAllText(Path.Combine(docs, "sub", "b.txt"), "b");
            using (var app = AppHarness.Start())
            {
                SignIn(app);
                // Empty arguments ask the server for a new storage identifier, which the uploads
                // and queues below share.
                var storage = (string)app.Result("SyncDataService", "GetStorageIdentifier", "", "")["Data"];
                // Uploads one loose file and one folder tree, with upload progress sent to the
                // page.
                Assert.True((bool)app.Result("SyncDataService", "UploadFilesAndFolders", new[] { Path.Combine(local, "big.bin"), docs }, storage)["Data"]);
                Assert.Contains(app.WebView.EvaluatedScripts, s => s.StartsWith("updatePercentage("));

                var queue = (int)app.Result("SyncDataService", "CreateTaskQueue", new { StorageIdentifier = storage })["Data"];
                // ProcessTaskQueue starts the queue and MonitorTaskQueue then reports its end.
                // MonitorTaskQueue returns true on completion, and by then the page has received
                // updatePercentage(100).
                Assert.True((bool)app.Result("SyncDataService", "ProcessTaskQueue", queue)["IsSuccess"]);
                Assert.True((bool)app.Result("SyncDataService", "MonitorTaskQueue", queue)["Data"]);
                Assert.Contains("updatePercentage(100);", app.WebView.EvaluatedScripts);
                var result = app.Result("SyncDataService", "GetTaskQueueStorage", queue)["Data"];

                var downloaded = (string)app.Result("SyncDataService", "DownloadFile", (string)result["FullFilePath"], Folder("sync-down"))["Data"];
                // The downloaded zip must match the FileSize the server reports for the queue
                // result.
                Assert.Equal((long)result["FileSize"], new FileInfo(downloaded).Length);
                var tree = Folder("sync-tree");
                ZipFile.ExtractToDirectory(downloaded, tree);
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(tree, "big.bin")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(tree, "docs", "sub", "b.txt")));
                // The zip keeps big.bin at the top, keeps the folder under its own name "docs",
                // and holds exactly the three uploaded files.
                Assert.Equal(3, Directory.GetFiles(tree, "*", SearchOption.AllDirectories).Length);

                var stopped = (int)app.Result("SyncDataService", "CreateTaskQueue", new { StorageIdentifier = storage })["Data"];
                app.Result("SyncDataService", "ProcessTaskQueue", stopped);
                Assert.True((bool)app.Result("SyncDataService", "StopTaskQueue", stopped)["Data"]);
                // A queue stopped after it starts makes MonitorTaskQueue fail with the message
                // "Stopped".
                Assert.Equal("Stopped", (string)app.Result("SyncDataService", "MonitorTaskQueue", stopped)["ErrorMessage"]);

                Assert.True((bool)app.Result("SyncDataService", "CleanupStorage", queue)["Data"]);
                // CleanupStorage for the first queue removes the whole storage folder on the
                // server.
                Assert.False(Directory.Exists(Path.Combine(app.Server.DataFolder, storage)));
            }
        }

        [Fact]
        public void UserInfoComesFromTheIdentityAndTheLicenceIsRefused()
        {
            using (var app = AppHarness.Start())
            {
                SignIn(app);
                Assert.Equal("inspector", (string)app.Result("SyncDataService", "GetLogonUserInfo")["Data"]["username"]);
                var licence = app.Result("SyncDataService", "ChangeLicense");
                Assert.False((bool)licence["IsSuccess"]);
                // The licence server's refusal comes back with the same "Server error: " prefix
                // and its 403 status.
                Assert.Equal("Server error: License change refused by the licence server", (string)licence["ErrorMessage"]);
                Assert.Equal(403, (int)licence["ErrorCode"]);
            }
        }
    }
}
