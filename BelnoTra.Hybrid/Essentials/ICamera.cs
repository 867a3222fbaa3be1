/*
 * Camera contract: availability and permission checks, a photo as bytes and a scanned QR code as
 * text.
 */
namespace BelnoTra.Hybrid.Essentials
{
    public interface ICamera
    {
        bool IsCameraAvailable { get; }
        bool IsPermissionDenied();
        byte[] TakePhotoAsBytes();
        string ScanQrcode();
    }
}
