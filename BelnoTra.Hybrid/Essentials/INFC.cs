/*
 * NFC contract: checks for support and for enabled state, plus starting and stopping listening.
 */
namespace BelnoTra.Hybrid.Essentials
{
    public interface INFC
    {
        bool IsSupported { get; }
        bool IsEnabled { get; }
        void StartListening();
        void StopListening();
    }
}
