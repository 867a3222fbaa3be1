// Stand-in for Plugin.NFC: always available and enabled; a tag reaches it as on Android, through the
// activity's OnNewIntent (AndroidHost.TapNfcTag), and an NDEF intent raises OnMessageReceived with the
// tag's URI only while listening.
using Android.App;
using Android.Content;
using Android.Host;

namespace Plugin.NFC
{
    public delegate void NdefMessageReceivedEventHandler(ITagInfo tagInfo);
    public delegate void NdefMessagePublishedEventHandler(ITagInfo tagInfo);
    public delegate void TagDiscoveredEventHandler(ITagInfo tagInfo, bool format);
    public delegate void OnNfcStatusChangedEventHandler(bool isEnabled);
    public delegate void TagListeningStatusChangedEventHandler(bool isListening);

    public interface ITagInfo
    {
        NFCNdefRecord[] Records { get; }
    }

    public class NFCNdefRecord
    {
        public string Uri { get; set; }
    }

    class TagInfo : ITagInfo
    {
        public NFCNdefRecord[] Records { get; set; }
    }

    public static class CrossNFC
    {
        public static NFCImplementation Current { get; } = new NFCImplementation();

        /// <summary>
        /// Empty here; the plugin keeps the activity for foreground dispatch, which OnResume
        /// re-enables.
        /// </summary>
        public static void Init(Activity activity) { }

        public static void OnResume() { }

        public static void OnNewIntent(Intent intent) => Current.OnNewIntent(intent);
    }

    public class NFCImplementation
    {
        volatile bool listening;

        internal NFCImplementation() { }

        public bool IsAvailable => true;
        public bool IsEnabled => true;

        public event NdefMessageReceivedEventHandler OnMessageReceived;
        /// <summary>
        /// This, OnTagDiscovered and OnNfcStatusChanged never fire here; the plugin fires them on
        /// publishing, on a tag found for writing and on NFC toggling.
        /// </summary>
        public event NdefMessagePublishedEventHandler OnMessagePublished;
        public event TagDiscoveredEventHandler OnTagDiscovered;
        public event TagListeningStatusChangedEventHandler OnTagListeningStatusChanged;
        public event OnNfcStatusChangedEventHandler OnNfcStatusChanged;

        public void StartListening() => SetListening(true);

        public void StopListening() => SetListening(false);

        void SetListening(bool value)
        {
            listening = value;
            OnTagListeningStatusChanged?.Invoke(value);
        }

        internal void OnNewIntent(Intent intent)
        {
            if (intent?.Action != "android.nfc.action.NDEF_DISCOVERED") return;
            AndroidHost.Log($"[NFC] {(listening ? "read" : "ignored, not listening:")} {intent.DataString}");
            if (listening) OnMessageReceived?.Invoke(new TagInfo { Records = new[] { new NFCNdefRecord { Uri = intent.DataString } } });
        }
    }
}
