/*
 * Hosts a WebView-based hybrid app and connects it to NFC and a local server. When the activity is
 * created it initializes the platform plugins and subscribes to the NFC events. When it is
 * recreated from saved state, it also rebuilds the data-path constants from app settings. OnStart
 * builds the local hybrid server when none exists, or rebinds it when it is not running on the
 * configured host and port, and runs the view engine upgrade in either case before serving. An NFC
 * message is passed to the page as a script call, and a JavaScript push from the server swaps the
 * offline frame for the WebView. OnStop and a confirmed back press disconnect the local database,
 * while OnDestroy unsubscribes the events and stops the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Webkit;
using Android.Widget;
using Newtonsoft.Json;
using CalnoMex.Android;
using CalnoMex.Android.Ultilities;
using CalnoMex.Shell;
using CalnoMex.Shell.JavascriptService;
using CalnoMex.Shell.Model;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Bridge;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Utilities;
using Xamarin.Essentials;
using Plugin.NFC;
using Ninject;
using BelnoTra.Hybrid.Android;
using BelnoTra.Hybrid.Essentials;
using Plugin.CurrentActivity;
using Constants = BelnoTra.Hybrid.Enums.Constants;
using Environment = System.Environment;

namespace AlnoRel.Android
{
    /// <summary>
    /// With SingleInstance, an existing instance gets new intents through OnNewIntent rather than a
    /// fresh activity. The listed configuration changes are handled without the activity being
    /// recreated.
    /// </summary>
    [Activity(Label = "Valvatro Inspect", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.KeyboardHidden | ConfigChanges.Keyboard | ConfigChanges.Locale, LaunchMode = global::Android.Content.PM.LaunchMode.SingleInstance)]
    public class MainActivity : BaseActivity
    {
        #region Variables..

        public static int REQUEST_PERMISSION_ID = 1;
        /// <summary>
        /// Null before the first OnStart and again after OnDestroy; OnStart uses that null to
        /// decide whether to build a new server.
        /// </summary>
        private WebBrowserHybridServer webHybridServer;

        #endregion

        #region Methods..

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            Xamarin.Essentials.Platform.Init(Application);
            ZXing.Net.Mobile.Forms.Android.Platform.Init();

            // NFC plugin
            CrossNFC.Init(this);
            // These subscriptions are removed in OnDestroy; of the five handlers, only
            // OnMessageReceived does any work.
            CrossNFC.Current.OnMessageReceived += Current_OnMessageReceived;
            CrossNFC.Current.OnMessagePublished += Current_OnMessagePublished;
            CrossNFC.Current.OnTagDiscovered += Current_OnTagDiscovered;
            CrossNFC.Current.OnTagListeningStatusChanged += Current_OnTagListeningStatusChanged;
            CrossNFC.Current.OnNfcStatusChanged += Current_OnNfcStatusChanged;

            BelnoTra.Hybrid.Android.BaseApp.GetInstance().SetCurrentActivity(this);

            SetContentView(Resource.Layout.activity_main);

            // Path constants are rebuilt only when the activity is restored from saved state.
            if (savedInstanceState != null)
            {
                var workingDataPath = ImplementationKernel.Kernel.Get<IFileSystem>().GetApplicationDataFolder(EnvironmentVariables.EnvironmentName);
                // The working folder prefix and any leading separators are stripped so the setting
                // becomes relative. For example, "/w/Env/Local" with working path "/w/Env" becomes
                // "Local". If a rooted value were left, Path.Combine would return it unchanged.
                var localDataPath = ImplementationKernel.Kernel.Get<IAppSettings>().GetValueOrDefault($"{EnvironmentVariables.EnvironmentName}.LocalDataPath", "", EnvironmentVariables.EnvironmentName).Replace(workingDataPath, "").TrimStart('/').TrimStart('\\');
                Constants.LOCAL_DATA_PATH = Path.Combine(workingDataPath, localDataPath);
                Constants.TEMP_LOCAL_DATA_PATH = Path.Combine(workingDataPath, "Temp");
                Constants.WORKING_LOCAL_DATA_PATH = workingDataPath;
                Constants.LOCAL_DATABASE_NAME = "valvatro_inspect.db";
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            // First start, or the first start after OnDestroy: the server is created, bound and
            // registered, then the view engine is upgraded.
            if (webHybridServer == null)
            {
                RunLocalServer();

                ShellStartup.UpgradeAndRunViewEngine(true);
            }
            else if (webHybridServer.Server == null || string.IsNullOrEmpty(webHybridServer.Protocol) || !webHybridServer.Protocol.Equals($"{ShellHelper.HOSTING_URL}:{ShellHelper.PORT_NUMBER}/"))
            {
                // The server exists but is unbound, or its protocol differs from
                // "HOSTING_URL:PORT_NUMBER/". Any running server is stopped before it is rebound
                // to the configured address.
                if (webHybridServer.Server != null)
                {
                    webHybridServer.StopServer();
                }

                webHybridServer.RunServer(ShellHelper.HOSTING_URL, ShellHelper.PORT_NUMBER);
                ShellStartup.UpgradeAndRunViewEngine(true);
            }

            // Reached on every OnStart, whichever branch ran, including when binding in
            // RunLocalServer threw.
            webHybridServer.StartServer();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Pairs with StopListening in OnPause, so NFC is only handled while the activity is in
            // the foreground.
            CrossNFC.OnResume();
        }

        protected override void OnStop()
        {
            // The database connection is closed whenever the activity stops being visible.
            LocalDatabaseService.Disconnect();

            base.OnStop();
        }

        protected override void OnPause()
        {
            base.OnPause();
            CrossNFC.Current.StopListening();
        }

        public override void OnBackPressed()
        {
            // base.OnBackPressed is never called, so the activity finishes only when the user
            // confirms the quit dialog.
            ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(async () =>
            {
                if (await ImplementationKernel.Kernel.Get<IHybridApp>().ShowConfirm(TranslationHelper.GetCaption("CommonResource.CAPTION_CONFIRM", "Confirm"),
                        TranslationHelper.GetCaption("AppInspect.msgConfirmQuit", "Do you want to quit the application?"),
                        TranslationHelper.GetCaption("CommonResource.cmdOk", "OK"),
                        TranslationHelper.GetCaption("CommonResource.Cancel", "Cancel")))
                {
                    LocalDatabaseService.Disconnect();
                    Finish();
                }
            });
        }

        #region NFC Events

        //tag listening status changed
        private void Current_OnTagListeningStatusChanged(bool isListening)
        {
        }

        //tag discovered event
        private void Current_OnTagDiscovered(ITagInfo tagInfo, bool format)
        {
        }

        //published message
        private void Current_OnMessagePublished(ITagInfo tagInfo)
        {
        }

        //nfc status changed
        private void Current_OnNfcStatusChanged(bool isEnabled)
        {
        }

        private void Current_OnMessageReceived(ITagInfo tagInfo)
        {
            // A message with no records is ignored; otherwise only the Uri of the first record is
            // forwarded.
            if (tagInfo.Records.Length > 0)
            {
                Task.Run(() =>
                {
                    ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                    {
                        var commObject = new CommunicationObject();

                        // Names the page-side object and function that the generated script calls.
                        commObject.ShellName = "nfcScanComponentReference";
                        commObject.FunctionName = "onNdefMessageReceived";
                        var dataResult = commObject.GenerateScript(tagInfo.Records[0].Uri);

                        webHybridServer.ExecuteJavascript(dataResult);

                        // Listening stops after the first forwarded message, so another scan
                        // requires listening to be started again.
                        ImplementationKernel.Kernel.Get<INFC>().StopListening();
                    });
                });
            }
        }
        #endregion

        /// <summary>
        /// OnNewIntent
        /// </summary>
        /// <param name="intent"></param>
        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // Passes the intent to the NFC plugin so tags delivered to this single instance reach
            // the handlers above.
            CrossNFC.OnNewIntent(intent);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            CrossNFC.Current.OnMessageReceived -= Current_OnMessageReceived;
            CrossNFC.Current.OnMessagePublished -= Current_OnMessagePublished;
            CrossNFC.Current.OnTagDiscovered -= Current_OnTagDiscovered;
            CrossNFC.Current.OnTagListeningStatusChanged -= Current_OnTagListeningStatusChanged;
            CrossNFC.Current.OnNfcStatusChanged -= Current_OnNfcStatusChanged;

            // Clearing the field makes the next OnStart build and register a fresh server.
            webHybridServer.JavascriptPushed -= WebHybridServer_JavascriptPushed;
            webHybridServer.StopServer();
            webHybridServer = null;
        }

        private void RunLocalServer()
        {
            var webView = FindViewById<WebView>(Resource.Id.aWebView);

            // The bridge is registered and JavascriptPushed is subscribed before RunServer, so
            // both are in place even if binding fails.
            webHybridServer = new WebBrowserHybridServer(webView);

            ShellStartup.RegisterHybridBridge(webHybridServer);

            webHybridServer.JavascriptPushed += WebHybridServer_JavascriptPushed;

            try
            {
                webHybridServer.RunServer(ShellHelper.HOSTING_URL, ShellHelper.PORT_NUMBER);
            }
            catch (Exception e)
            {
                ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                {
                    // A bind failure is only shown to the user; webHybridServer stays assigned.
                    ImplementationKernel.Kernel.Get<IHybridApp>().ShowMessageBox("Error", e.Message + "\nPlease restart device and try again!");
                });
            }
        }

        private void WebHybridServer_JavascriptPushed(object sender, EventArgs e)
        {
            ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
            {
                // Makes the WebView visible, hides the offline frame and moves focus into the
                // page.
                var webView = FindViewById<WebView>(Resource.Id.aWebView);
                var webViewOffLine = FindViewById<global::Android.Views.View>(Resource.Id.frOffLine);
                
                webView.Visibility = global::Android.Views.ViewStates.Visible;
                webViewOffLine.Visibility = global::Android.Views.ViewStates.Gone;
                webView.RequestFocus(global::Android.Views.FocusSearchDirection.Down);
            });
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Xamarin.Essentials receives the permission results first, so its pending permission
            // requests can complete.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
        }
        #endregion
    }
}
