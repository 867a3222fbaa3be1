// Stand-in for Xamarin.Android's Android.Content (Context, Intent, ContentResolver, DialogClickEventArgs),
// Android.Content.PM enums and Android.Net.Uri: StartActivity hands the intent to the UI thread, which
// starts the activity; ContentResolver writes a file: URI's file.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Host;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public void StartActivity(Intent intent) => AndroidHost.Post(() => Activity.Launch(intent));
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent() { }
        public Intent(string action) { Action = action; }
        public Intent(Context packageContext, Type type) { Component = type; }

        internal Type Component { get; }
        internal string MimeType { get; private set; }
        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string DataString => Data?.ToString();

        public Intent SetType(string type)
        {
            MimeType = type;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value : null;
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Only file: URIs work here, written straight to disk with missing folders created, while
        /// Android's resolver opens content: URIs through their provider.
        /// </summary>
        public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
        {
            var path = new System.Uri(uri.ToString()).LocalPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new FileStream(path, mode.Contains('a') ? FileMode.Append : FileMode.Create, FileAccess.Write);
        }
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Locale = 4, Keyboard = 16, KeyboardHidden = 32, Orientation = 128, ScreenSize = 1024 }

    public enum LaunchMode { SingleInstance = 3 }

    public enum Permission { Denied = -1, Granted = 0 }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}
