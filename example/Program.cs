// The start: plays Android's part for the app on this machine and no more. It creates App, runs
// OnCreate, launches the MainLauncher activity through the Android stand-in, then passes lines
// from standard input to the app:
//   {...}          a page message, as the page's JSObject.PostMessage(json) sends it
//   back           the Back button          ok | cancel    a button of the open dialog
//   home           leave the app (Home)     return         open the app again
//   nfc <uri>      an NFC tag with that URI  sleep <secs>   wait before the next line
// The WebView stand-in prints what it loads and evaluates.
using System;
using System.Threading;
using Android.Host;
using Android.Webkit;
using CalnoMex.Android;

public static class Program
{
    public static int Main()
    {
        AndroidHost.StartApplication(typeof(App));
        AndroidHost.LaunchMainActivity(typeof(App).Assembly);
        string line;
        while ((line = Console.ReadLine()?.Trim()) != null)
        {
            if (line.StartsWith("{"))
                PostMessage(line);
            else if (line == "back")
                AndroidHost.Back();
            else if (line == "home")
                AndroidHost.Home();
            else if (line == "return")
                AndroidHost.Return();
            else if (line == "ok" || line == "cancel")
                AndroidHost.ClickDialog(line == "ok");
            else if (line.StartsWith("nfc "))
                AndroidHost.TapNfcTag(line.Substring(4).Trim());
            else if (line.StartsWith("sleep "))
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(line.Substring(6))));
        }
        Thread.Sleep(1000);
        AndroidHost.WaitForIdle(TimeSpan.FromSeconds(30));
        return AndroidHost.Crashes.Length == 0 ? 0 : 1;
    }

    private static void PostMessage(string json)
    {
        var activity = AndroidHost.CurrentActivity;
        var webView = activity?.FindViewById<WebView>(Resource.Id.aWebView);
        var bridge = webView?.GetJavascriptInterface("JSObject");
        if (bridge == null)
        {
            AndroidHost.Log("[Example] no page is open");
            return;
        }
        bridge.GetType().GetMethod("PostMessage").Invoke(bridge, new object[] { json });
    }
}
