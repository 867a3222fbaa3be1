/*
 * Runs the app's device service end to end through AppHarness: each test starts a fresh app, calls
 * LocalDeviceService methods by name and reads the JSON result envelope. Some tests change static
 * AndroidHost properties first to set what the device returns: the camera image, the picked file,
 * the save folder and denied permissions. Device returns only the envelope's Data, while Error
 * asserts failure and returns the message. LogOf swaps the host's log writer so a test can check
 * which device actions were requested. Files are written under AppHarness.DataHome, so each app
 * start gets its own set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Android.Host;
using BelnoTra.Hybrid.Enums;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

namespace CalnoMex.Tests.App
{
    public class DeviceServiceTests
    {
        /// <summary>
        /// Takes only the "Data" part of the envelope and does not check "IsSuccess", so a failed
        /// call shows up as a null or default value in the assertion.
        /// </summary>
        private static JToken Device(AppHarness app, string method, params object[] args) => app.Result("LocalDeviceService", method, args)["Data"];

        /// <summary>
        /// Use for calls that must fail: it asserts IsSuccess is false and returns the error text,
        /// such as "PermissionDenied".
        /// </summary>
        private static string Error(AppHarness app, string method, params object[] args)
        {
            var result = app.Result("LocalDeviceService", method, args);
            Assert.False((bool)result["IsSuccess"]);
            return (string)result["ErrorMessage"];
        }

        private static string Write(string name, string text)
        {
            // The name may hold subfolders, as in "picked/report.pdf". Those are created under
            // DataHome first, the file is written there, and the full path is returned.
            var path = Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(AppHarness.DataHome, name))).FullName, Path.GetFileName(name));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Runs the action and returns the lines the stand-ins logged meanwhile.</summary>
        private static List<string> LogOf(Action action)
        {
            var log = new List<string>();
            var writer = AndroidHost.LogWriter;
            // Lines may arrive from other threads while the action runs, so each add locks the
            // list.
            AndroidHost.LogWriter = line => { lock (log) log.Add(line); };
            try
            {
                action();
            }
            finally
            {
                // Restores the previous writer even if the action throws, so later tests do not
                // keep logging into this list.
                AndroidHost.LogWriter = writer;
            }
            return log;
        }

        /// <summary>A PNG of the QR code for text, as the camera would see it.</summary>
        private static string QrImage(string text)
        {
            // Encodes the text as a 200 by 200 QR code in raw pixel bytes.
            var pixels = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } }.Write(text);
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            // Copies the writer's bytes straight into the Bgra8888 bitmap, so they are read as
            // four bytes per pixel in that channel order.
            Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // The name is fixed, so a second call in the same data home overwrites the earlier
            // image.
            var path = Path.Combine(AppHarness.DataHome, "qr.png");
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return path;
        }

        [Fact]
        public void ShellInfoAndCombinedPaths()
        {
            using (var app = AppHarness.Start())
            {
                var info = Device(app, "GetShellInfo");
                Assert.Equal("1.0.0.0", (string)info["ShellVersion"]);
                Assert.Equal(Environment.MachineName, (string)info["DeviceSerial"]);
                Assert.Equal(AppHarness.AppDataFolder, (string)info["LocalDataPath"]);
                Assert.Equal(AppHarness.AppDataFolder, (string)info["WorkingDataPath"]);
                Assert.Equal(Path.Combine(AppHarness.AppDataFolder, "Temp"), (string)info["TempDataPath"]);
                // CombinePaths takes an object whose Data array holds the parts, and joins them
                // with "/" whatever the OS separator is.
                Assert.Equal("a/b/c.txt", (string)Device(app, "CombinePaths", new { Data = new[] { "a", "b", "c.txt" } }));
            }
        }

        /// <summary>
        /// The first app changes two settings and the second one starts on the same data
        /// (freshData: false), so it shows what was kept.
        /// </summary>
        [Fact]
        public void AppSettingsOutliveARestartAndLocalDataPathMovesTheLocalFolder()
        {
            var local = Path.Combine(AppHarness.AppDataFolder, "Local");
            using (var app = AppHarness.Start())
            {
                // A folder of the setting's name in the process's current folder must not matter.
                Directory.CreateDirectory("Local");
                Assert.True((bool)Device(app, "SetAppSettingValue", "LocalDataPath", local));
                Directory.Delete("Local");
                // Setting LocalDataPath updates Constants.LOCAL_DATA_PATH at once and creates the
                // folder.
                Assert.Equal(local, Constants.LOCAL_DATA_PATH);
                Assert.True(Directory.Exists(local));
                Device(app, "SetAppSettingValue", "Language", "vi");
            }
            using (var app = AppHarness.Start(freshData: false))
            {
                Assert.Equal("vi", (string)Device(app, "GetAppSettingValue", "Language", "en"));
                // The stored value is the relative name "Local", while the constant holds the full
                // path under AppDataFolder. The value is resolved against that folder on the next
                // start.
                Assert.Equal("Local", (string)Device(app, "GetAppSettingValue", "LocalDataPath", ""));
                Assert.Equal(local, Constants.LOCAL_DATA_PATH);
                Assert.True((bool)Device(app, "RemoveAppSettingValue", "Language"));
                // After removal the caller's default "en" is returned again.
                Assert.Equal("en", (string)Device(app, "GetAppSettingValue", "Language", "en"));
            }
        }

        /// <summary>
        /// Shows that a missing variable gives the caller's default and that a second set replaces
        /// the value ("Ana", then "Bo"). Removing it brings the default back.
        /// </summary>
        [Fact]
        public void AppVariablesAreKeptUntilRemoved()
        {
            using (var app = AppHarness.Start())
            {
                Assert.Equal("none", (string)Device(app, "GetAppVariable", "Inspector", "none"));
                Assert.True((bool)Device(app, "SetAppVariable", "Inspector", "Ana"));
                Device(app, "SetAppVariable", "Inspector", "Bo");
                Assert.Equal("Bo", (string)Device(app, "GetAppVariable", "Inspector", "none"));
                Assert.True((bool)Device(app, "RemoveAppVariable", "Inspector"));
                Assert.Equal("none", (string)Device(app, "GetAppVariable", "Inspector", "none"));
            }
        }

        [Fact]
        public void CameraTakesPicturesAndReadsQrCodesUnlessDenied()
        {
            using (var app = AppHarness.Start())
            {
                // No camera counts as available until a camera image path is set.
                Assert.False((bool)Device(app, "IsCameraAvailable"));
                AndroidHost.CameraImagePath = QrImage("VALVE-0042");
                Assert.True((bool)Device(app, "IsCameraAvailable"));
                var picture = (string)Device(app, "TakePicture");
                // TakePicture copies the camera's file into the temp data folder with a ".jpg"
                // name. The bytes stay the same, even though this image is a PNG.
                Assert.Equal(Constants.TEMP_LOCAL_DATA_PATH, Path.GetDirectoryName(picture));
                Assert.EndsWith(".jpg", picture);
                Assert.Equal(File.ReadAllBytes(AndroidHost.CameraImagePath), File.ReadAllBytes(picture));
                Assert.Equal("VALVE-0042", (string)Device(app, "ScanQrcode"));

                // Once "Camera" is denied, both camera calls fail with "PermissionDenied" rather
                // than returning empty data.
                AndroidHost.DeniedPermissions = new[] { "Camera" };
                Assert.Equal("PermissionDenied", Error(app, "TakePicture"));
                Assert.Equal("PermissionDenied", Error(app, "ScanQrcode"));
            }
        }

        [Fact]
        public void BrowseFileCopiesThePickedFileIntoTempUnlessItFailsTheValidation()
        {
            using (var app = AppHarness.Start())
            {
                // With no file picked, BrowseFile succeeds and returns empty strings for both Data
                // and File.
                Assert.Equal(JObject.FromObject(new { Data = "", File = "" }), Device(app, "BrowseFile"));
                AndroidHost.PickedFilePath = Write("picked/report.pdf", "%PDF-1.4");
                var picked = Device(app, "BrowseFile");
                Assert.Equal("report.pdf", (string)picked["File"]);
                // Data is the temp copy of the picked file and File is its original name.
                Assert.Equal(Constants.TEMP_LOCAL_DATA_PATH, Path.GetDirectoryName((string)picked["Data"]));
                Assert.Equal("%PDF-1.4", File.ReadAllText((string)picked["Data"]));

                // "%PDF-1.4" is 8 bytes, so a limit of 7 fails and a limit of 100 passes. The size
                // is compared in bytes, and the size check rejects the file before the type checks
                // run.
                Assert.Equal("InvalidFileSize", Error(app, "BrowseFile", new { MaxFileSize = 7, OnlyImage = false }));
                // OnlyImage true rejects the PDF. With OnlyImage false a PDF is allowed, but the
                // text file below is not.
                Assert.Equal("OnlyImageAcceptable", Error(app, "BrowseFile", new { MaxFileSize = 100, OnlyImage = true }));
                AndroidHost.PickedFilePath = Write("picked/notes.txt", "notes");
                Assert.Equal("OnlyImageOrPdfAcceptable", Error(app, "BrowseFile", new { MaxFileSize = 100, OnlyImage = false }));
            }
        }

        [Fact]
        public void BrowseAndSaveFileWritesTheChosenDocument()
        {
            using (var app = AppHarness.Start())
            {
                var file = Write("export/result.zip", "zip bytes");
                AndroidHost.SaveFolder = Path.Combine(AppHarness.DataHome, "Documents");
                // The document is saved under its own file name in the folder the device returns.
                Assert.True((bool)Device(app, "BrowseAndSaveFile", file));
                Assert.Equal("zip bytes", File.ReadAllText(Path.Combine(AndroidHost.SaveFolder, "result.zip")));
                var log = LogOf(() => Assert.True((bool)Device(app, "BrowseAndSaveFile", Write("export/result.csv", "a,b"))));
                // An extension with no known type is offered as a zip.
                Assert.Contains(log, line => line.StartsWith("[Device] create document result.csv (application/zip)"));
                AndroidHost.SaveFolder = null;
                // With no save folder chosen, the call returns false rather than failing.
                Assert.False((bool)Device(app, "BrowseAndSaveFile", file));
            }
        }

        [Fact]
        public void ZipAndFileOperations()
        {
            using (var app = AppHarness.Start())
            {
                var home = AppHarness.DataHome;
                var a = Write("src/a.txt", "A");
                Write("src/sub/b.txt", "B");
                var zip = Path.Combine(home, "src.zip");
                // The third argument names the top folder inside the archive, so the entries land
                // under "root/".
                Assert.True((bool)Device(app, "CompressFromFolder", Path.Combine(home, "src"), zip, "root"));
                // Again into the same archive: a fresh one, not the entries twice.
                Assert.True((bool)Device(app, "CompressFromFolder", Path.Combine(home, "src"), zip, "root"));
                Assert.True((bool)Device(app, "DecompressToFolders", zip, Path.Combine(home, "out")));
                Assert.Equal("A", File.ReadAllText(Path.Combine(home, "out/root/a.txt")));
                Assert.Equal("B", File.ReadAllText(Path.Combine(home, "out/root/sub/b.txt")));

                // A file copy creates the missing target folder "one".
                Assert.True((bool)Device(app, "CopyFileOrFolder", a, Path.Combine(home, "one/a.txt")));
                // A folder copy is recursive; the nested sub/b.txt arrives under "two".
                Assert.True((bool)Device(app, "CopyFileOrFolder", Path.Combine(home, "src"), Path.Combine(home, "two")));
                Assert.Equal("B", File.ReadAllText(Path.Combine(home, "two/sub/b.txt")));
                Assert.True((bool)Device(app, "CreateFolder", Path.Combine(home, "new/deep")));
                Assert.True((bool)Device(app, "IsFileOrFolderExisted", Path.Combine(home, "new/deep")));
                Assert.True((bool)Device(app, "IsFileOrFolderExisted", Path.Combine(home, "one/a.txt")));

                // EmptyFolder removes the contents but keeps the folder itself.
                Assert.True((bool)Device(app, "EmptyFolder", Path.Combine(home, "two")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(home, "two")));
                Assert.True((bool)Device(app, "DeleteFileOrFolder", Path.Combine(home, "one/a.txt")));
                // DeleteFileOrFolder also removes a folder that still has contents ("out" holds
                // root/...).
                Assert.True((bool)Device(app, "DeleteFileOrFolder", Path.Combine(home, "out")));
                Assert.False((bool)Device(app, "IsFileOrFolderExisted", Path.Combine(home, "one/a.txt")));
                Assert.False((bool)Device(app, "IsFileOrFolderExisted", Path.Combine(home, "out")));
            }
        }

        [Fact]
        public void OpenJobsReachTheDevice()
        {
            // Declared outside the lambda so the assertions can build the expected log line after
            // the app is gone.
            string file = null;
            // The whole app lifetime, disposal included, runs inside LogOf, so the assertions see
            // every line written while the app ran.
            var log = LogOf(() =>
            {
                using (var app = AppHarness.Start())
                {
                    file = Write("manual.pdf", "%PDF");
                    Assert.True((bool)Device(app, "OpenExternalUrl", "https://portal.example/help"));
                    Assert.True((bool)Device(app, "OpenInternalFile", file));
                    Assert.True((bool)Device(app, "OpenAppSetting"));
                }
            });
            Assert.Contains("[Device] open url https://portal.example/help", log);
            Assert.Contains($"[Device] open file {file}", log);
            Assert.Contains("[Device] open app settings", log);
        }

        [Fact]
        public void PingFollowsTheServerAndTheUpgradeLevelComesAsItsNumber()
        {
            using (var app = AppHarness.Start())
            {
                // Against the default server the level is 1. ServerJobTests shows that 1 means a
                // newer view that this shell can run.
                Assert.Equal(1, (int)Device(app, "CheckUpgradeLevel"));
                Assert.True((bool)Device(app, "PingServer"));
                // With the server disposed, PingServer returns false instead of failing the call.
                app.Server.Dispose();
                Assert.False((bool)Device(app, "PingServer"));
            }
        }
    }
}
