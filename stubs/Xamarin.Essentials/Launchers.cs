// Stand-in for Xamarin.Essentials' Browser, Launcher, AppInfo and Platform: what the device would open
// is printed through AndroidHost.Log; Platform's hooks have nothing to do here.
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.Host;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode { SystemPreferred, External }

    public static class Browser
    {
        /// <summary>
        /// launchMode is ignored in this stub; in Xamarin.Essentials, SystemPreferred opens an
        /// in-app browser tab and External opens the device's default browser.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            AndroidHost.Log($"[Device] open url {uri}");
            return Task.CompletedTask;
        }
    }

    public class ReadOnlyFile
    {
        public ReadOnlyFile(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public static class Launcher
    {
        public static Task OpenAsync(OpenFileRequest request)
        {
            AndroidHost.Log($"[Device] open file {request.File.FullPath}");
            return Task.CompletedTask;
        }
    }

    public static class AppInfo
    {
        public static void ShowSettingsUI() => AndroidHost.Log("[Device] open app settings");
    }

    public static class Platform
    {
        public static void Init(Application application) { }
        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }
}
