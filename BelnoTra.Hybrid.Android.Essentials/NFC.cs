/*
 * Maps each INFC member one to one onto the shared NFC plugin instance, so availability, enabled
 * state and listening all reflect CrossNFC.Current.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using Plugin.NFC;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class NFC : INFC
    {
        public bool IsSupported => CrossNFC.Current.IsAvailable;

        public bool IsEnabled => CrossNFC.Current.IsEnabled;

        public void StartListening()
        {
            CrossNFC.Current.StartListening();
        }

        public void StopListening()
        {
            CrossNFC.Current.StopListening();
        }
    }
}
