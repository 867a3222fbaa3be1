/*
 * Checks app startup and the local web server the page is served from. A fresh start with a
 * reachable server installs and opens the installer page, and downloading the view then opens
 * index.html. A later start on the same data goes straight to index.html. Page calls travel
 * through the bridge and come back as script results, and the local server answers only for files
 * inside the view folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Android.Host;
using Android.Views;
using BelnoTra.Hybrid.HybridBridge;
using CalnoMex.Android;
using Xunit;

namespace CalnoMex.Tests.App
{
    public class StartupTests
    {
        [Fact]
        public void FreshStartOpensTheInstallerThenTheInstalledViewOpensIndex()
        {
            using (var app = AppHarness.Start())
            {
                // The protocol string ends in "/", so joining it with "/installer.html" gives the
                // double slash.
                Assert.EndsWith("55551//installer.html", app.WebView.Url);
                Assert.Contains("LocalDeviceService.DownloadViewEngine", app.WebView.PageText);
                Assert.True(File.Exists(Path.Combine(AppHarness.AppDataFolder, "ViewEngine", "installer.html")));
                Assert.True(Directory.Exists(Path.Combine(AppHarness.AppDataFolder, "Temp")));
                AppHarness.WaitUntil(() => app.WebView.Visibility == ViewStates.Visible);
                // Once the web view shows, the offline frame stays hidden.
                Assert.Equal(ViewStates.Gone, app.Activity.FindViewById<View>(Resource.Id.frOffLine).Visibility);

                Assert.True((bool)app.Result("LocalDeviceService", "DownloadViewEngine")["Data"]);
                AppHarness.WaitUntil(() => app.WebView.Url.EndsWith("/index.html"));
            }
            // The user leaves the splash and comes back while the startup runs: one startup, one main screen.
            using (var app = AppHarness.Start(freshData: false, leaveAndReturn: true))
            {
                // With the view already installed, startup skips the installer.
                Assert.EndsWith("55551//index.html", app.WebView.Url);
                // Waits for pending work to finish before checking that leaving and coming back
                // caused no crash.
                AndroidHost.WaitForIdle(TimeSpan.FromSeconds(30));
                Assert.Empty(AndroidHost.Crashes);
            }
        }

        [Fact]
        public void NoServerAndNoViewFailsTheStartup()
        {
            using (var app = AppHarness.Start(withServer: false))
            {
                // Without a server and without an installed view, startup records exactly one
                // crash with this message.
                Assert.Equal("Cannot locate view engine!", Assert.Single(AndroidHost.Crashes).Message);
            }
        }

        [Fact]
        public void PageCallsComeBackAsScriptAndUnknownOnesAsErrors()
        {
            using (var app = AppHarness.Start())
            {
                var reply = app.Call("LocalDeviceService", "GenerateUUID");
                // reply[1] holds the result envelope. For an unknown method or class, reply[2]
                // holds the error text instead.
                Assert.True(Guid.TryParse((string)reply[1]["Data"], out _));
                Assert.Equal("Method 'LocalDeviceService.Nope' not found.", (string)app.Call("LocalDeviceService", "Nope")[2]);
                Assert.Equal("Unknown class NoService", (string)app.Call("NoService", "GenerateUUID")[2]);
            }
        }

        [Fact]
        public void LocalServerServesOnlyTheViewFolder()
        {
            using (var app = AppHarness.Start())
            using (var http = new HttpClient())
            {
                // The upper-case extension still gets text/css, so the content type lookup ignores
                // case.
                File.WriteAllText(Path.Combine(HybridBridgeLocalServer.BASE_FILE_PATH, "style.CSS"), "body{}");
                File.WriteAllText(Path.Combine(AppHarness.AppDataFolder, "secret.txt"), "secret");
                var protocol = CalnoMex.Shell.ShellHelper.CurrentHybridBridgeServer.Protocol;

                var css = http.GetAsync($"{protocol}/style.CSS").Result;
                Assert.Equal("text/css", css.Content.Headers.ContentType.MediaType);
                Assert.Equal("body{}", css.Content.ReadAsStringAsync().Result);
                var page = http.GetStringAsync($"{protocol}installer.html").Result;
                // Served HTML pages carry an injected bridge script that defines a window object
                // for each service.
                Assert.Contains("<script>(function(){var calls={}", page);
                Assert.Contains("window[\"LocalDeviceService\"]={", page);
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync($"{protocol}missing.html").Result.StatusCode);
                // A request whose encoded path climbs out of the view folder to secret.txt in the
                // app data folder gets 404.
                Assert.Equal(HttpStatusCode.NotFound, http.GetAsync($"{protocol}..%2Fsecret.txt").Result.StatusCode);
            }
        }
    }
}
