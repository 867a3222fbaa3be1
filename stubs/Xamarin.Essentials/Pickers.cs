// Stand-in for Xamarin.Essentials' MediaPicker, FilePicker and FileResult: the camera "takes" the image
// AndroidHost.CameraImagePath names (CALNOMEX_CAMERA_IMAGE) and the user picks the file
// AndroidHost.PickedFilePath names (CALNOMEX_PICK_FILE); none named = the user cancelled (null).
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.Host;

namespace Xamarin.Essentials
{
    public readonly struct DevicePlatform
    {
        readonly string name;

        DevicePlatform(string name) { this.name = name; }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public override string ToString() => name;
    }

    public class FilePickerFileType
    {
        /// <summary>
        /// The file types are dropped here; the real class keeps them to filter the picker.
        /// </summary>
        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes) { }
    }

    public class PickOptions
    {
        public FilePickerFileType FileTypes { get; set; }
    }

    public class FileResult
    {
        public FileResult(string fullPath) { FullPath = fullPath; }

        public string FullPath { get; }
        public string FileName => Path.GetFileName(FullPath);

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));

        internal static Task<FileResult> Of(string what, string path)
        {
            AndroidHost.Log($"[Device] {what}: {path ?? "cancelled"}");
            return Task.FromResult(path == null ? null : new FileResult(path));
        }
    }

    public static class MediaPicker
    {
        public static bool IsCaptureSupported => AndroidHost.CameraImagePath != null;

        public static Task<FileResult> CapturePhotoAsync() => FileResult.Of("camera photo", AndroidHost.CameraImagePath);

        public static Task<FileResult> PickPhotoAsync() => FileResult.Of("pick photo", AndroidHost.PickedFilePath);
    }

    public static class FilePicker
    {
        /// <summary>
        /// Options are ignored, so any named file is returned; the real picker offers only files of
        /// the given types.
        /// </summary>
        public static Task<FileResult> PickAsync(PickOptions options = null) => FileResult.Of("pick file", AndroidHost.PickedFilePath);
    }
}
