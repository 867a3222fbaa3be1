// Stand-in for ZXing.Net.Mobile's scanner (ZXing.Mobile) and ZXing.Net.Mobile.Forms.Android.Platform:
// the camera "sees" AndroidHost.CameraImagePath (CALNOMEX_CAMERA_IMAGE, a PNG or JPEG); SkiaSharp reads
// its pixels and ZXing.Net decodes them. No image or no code found: null, as when the user cancels.
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Content;
using Android.Host;
using SkiaSharp;

namespace ZXing.Mobile
{
    public class MobileBarcodeScanningOptions
    {
        public List<BarcodeFormat> PossibleFormats { get; set; }
    }

    public class MobileBarcodeScanner
    {
        public Task<Result> Scan(Context context, MobileBarcodeScanningOptions options)
        {
            var path = AndroidHost.CameraImagePath;
            Result result = null;
            if (path != null && File.Exists(path))
            {
                using var decoded = SKBitmap.Decode(path);
                using var bitmap = decoded?.Copy(SKColorType.Bgra8888);
                if (bitmap != null)
                {
                    var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = options?.PossibleFormats, TryHarder = true } };
                    result = reader.Decode(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32));
                }
            }
            AndroidHost.Log($"[Camera] scan {path ?? "(no camera image)"}: {result?.Text ?? "nothing read"}");
            return Task.FromResult(result);
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static void Init() { }
    }
}
