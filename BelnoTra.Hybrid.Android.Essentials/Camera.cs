/*
 * Gives the hybrid layer a camera for photos and QR scanning on Android. Each capture method runs
 * its work on the main thread through Xamarin.Essentials and then blocks the calling thread on the
 * result, so callers get a plain byte array or string. Before capturing, a Denied permission with
 * no rationale is requested once. Anything short of Granted ends in an Exception with the message
 * PermissionDenied, which the blocking wait rethrows to the caller. IsPermissionDenied uses the
 * opposite rationale test.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System;
using System.Collections.Generic;
using System.IO;
using Xamarin.Essentials;
using ZXing;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class Camera : ICamera
    {
        public bool IsCameraAvailable => MediaPicker.IsCaptureSupported;

        /// <summary>
        /// Returns true if either permission is Denied while ShouldShowRationale is true. For
        /// example, camera Granted and storage write Denied with a rationale gives true, while both
        /// Denied without a rationale gives false.
        /// </summary>
        public bool IsPermissionDenied()
        {
            var cameraPermissionStatus = Permissions.CheckStatusAsync<Permissions.Camera>().GetAwaiter().GetResult();
            var storageWritePermissionStatus = Permissions.CheckStatusAsync<Permissions.StorageWrite>().GetAwaiter().GetResult();
            return (cameraPermissionStatus == PermissionStatus.Denied && Permissions.ShouldShowRationale<Permissions.Camera>()) || (storageWritePermissionStatus == PermissionStatus.Denied && Permissions.ShouldShowRationale<Permissions.StorageWrite>());
        }

        public byte[] TakePhotoAsBytes()
        {
            byte[] data = null;
            Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var cameraPermissionStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                var storageWritePermissionStatus = await Permissions.CheckStatusAsync<Permissions.StorageWrite>();
                // Only a Denied status with no rationale triggers a request. Any other status,
                // such as Unknown, is left as it is and then fails the Granted check below.
                if (cameraPermissionStatus == PermissionStatus.Denied && !Permissions.ShouldShowRationale<Permissions.Camera>())
                {
                    cameraPermissionStatus = await Permissions.RequestAsync<Permissions.Camera>();
                }
                if (storageWritePermissionStatus == PermissionStatus.Denied && !Permissions.ShouldShowRationale<Permissions.StorageWrite>())
                {
                    storageWritePermissionStatus = await Permissions.RequestAsync<Permissions.StorageWrite>();
                }
                // Both permissions must end Granted; the exception thrown in the else branch
                // propagates out of GetResult to the caller.
                if (cameraPermissionStatus == PermissionStatus.Granted && storageWritePermissionStatus == PermissionStatus.Granted)
                {
                    var photoCapture = await MediaPicker.CapturePhotoAsync();
                    // When no photo is returned the capture is null, data stays null and the
                    // method returns null.
                    if (photoCapture != null)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            using (Stream photoStream = await photoCapture.OpenReadAsync())
                            {
                                photoStream.CopyTo(memoryStream);
                            }
                            data = memoryStream.ToArray();
                        }
                    }
                } else
                {
                    throw new Exception("PermissionDenied");
                }
            }).GetAwaiter().GetResult();
            return data;
        }

        public string ScanQrcode()
        {
            string result = null;
            Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var cameraPermissionStatus = await Permissions.CheckStatusAsync<Permissions.Camera>();
                if (cameraPermissionStatus == PermissionStatus.Denied && !Permissions.ShouldShowRationale<Permissions.Camera>())
                {
                    cameraPermissionStatus = await Permissions.RequestAsync<Permissions.Camera>();
                }
                if (cameraPermissionStatus == PermissionStatus.Granted)
                {
                    // Limits the scanner to QR codes, so other barcode formats are not decoded.
                    var scanOptions = new ZXing.Mobile.MobileBarcodeScanningOptions { PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.QR_CODE } };
                    var scanner = new ZXing.Mobile.MobileBarcodeScanner();
                    // The scanner is shown over the current activity; a cancelled scan gives a
                    // null result and the method returns null.
                    var scanResult = await scanner.Scan(BaseApp.GetInstance().GetCurrentActivity(), scanOptions);
                    result = scanResult?.Text;
                }
                else
                {
                    throw new Exception("PermissionDenied");
                }
            }).GetAwaiter().GetResult();
            return result;

        }

    }
}
