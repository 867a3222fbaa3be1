/*
 * Provides shell-level services on Android: a description of the device and app, opening URLs and
 * files, the system settings screen and native alert dialogs. URLs and files are opened
 * fire-and-forget through async void helpers, so the public methods return before the target opens
 * and their failures do not reach the caller. ShowConfirm turns a two-button dialog into a
 * Task<bool> through a TaskCompletionSource field.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Util;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Essentials;
using Plugin.DeviceInfo;
using System;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class HybridApp : IHybridApp
    {
        private TaskCompletionSource<bool> confirmCompletionSource;

        public ShellInfo GetShellInfo()
        {
            ShellInfo shellInfo = new ShellInfo();
            shellInfo.DevelopmentPlatForm = ValvatroOperatingSystem.Android;
            shellInfo.ShellVersion = CrossDeviceInfo.Current.AppVersion;
            shellInfo.OSVersion = $"{CrossDeviceInfo.Current.Platform} {CrossDeviceInfo.Current.Version}";
            // The field named DeviceSerial is filled with the device name reported by the plugin.
            shellInfo.DeviceSerial = CrossDeviceInfo.Current.DeviceName;
            // Stores only the language part of the default locale, lowercased, such as en.
            shellInfo.DeviceLocale = Java.Util.Locale.Default.Language.ToLower();
            shellInfo.DeviceType = Enums.DeviceType.Desktop;
            return shellInfo;
        }

        public void OpenExternalUrl(string url)
        {
            execOpenUrl(url);
        }

        private async void execOpenUrl(string url)
        {
            await Xamarin.Essentials.Browser.OpenAsync(url, BrowserLaunchMode.External);
        }

        public void OpenInternalFile(string path)
        {
            execOpenFile(path);
        }

        private async void execOpenFile(string path)
        {
            // A path that does not exist is ignored without any message.
            if (System.IO.File.Exists(path))
            {
                await Launcher.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(path)
                });
            }
        }

        public void OpenAppSetting()
        {
            AppInfo.ShowSettingsUI();
        }

        public void ShowMessageBox(string title, string message)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(BaseApp.GetInstance().GetCurrentActivity());
            AlertDialog dialog = null;
            builder.SetTitle(title);
            builder.SetMessage(message);
            // Create assigns dialog below, before Show, so it is set by the time the button can be
            // pressed.
            builder.SetPositiveButton("OK", delegate (object senderAlert, DialogClickEventArgs args)
            {
                dialog.Dismiss();
            });
            dialog = builder.Create();
            dialog.Show();
        }

        public Task<bool> ShowConfirm(string title, string message, string okKeyText,string cancelKeyText)
        {
            // Replaced on every call; the returned Task completes only when one of the two buttons
            // is pressed.
            confirmCompletionSource = new TaskCompletionSource<bool>();
            AlertDialog.Builder builder = new AlertDialog.Builder(BaseApp.GetInstance().GetCurrentActivity());
            builder.SetTitle(title);
            builder.SetMessage(message);
            builder.SetPositiveButton(okKeyText, delegate (object senderAlert, DialogClickEventArgs args) {
                confirmCompletionSource.SetResult(true);
            });
            builder.SetNegativeButton(cancelKeyText, delegate (object senderAlert, DialogClickEventArgs args) {
                confirmCompletionSource.SetResult(false);
            });
            builder.Show();
            return confirmCompletionSource.Task;
        }
    }
}
