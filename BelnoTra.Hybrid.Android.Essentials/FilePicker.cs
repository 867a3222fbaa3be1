/*
 * Implements file picking and save-as on Android. BrowseAndSaveFile opens the system
 * create-document screen on the main thread and waits on a TaskCompletionSource. OnActivityResult
 * completes that source once the user picks a target, after copying the file named by filePath
 * into it. PickFile and the permission checks use Xamarin.Essentials and block the caller, and
 * GetAllowedFileTypes turns file-type flags into the MIME list that PickFile accepts. A save
 * should not start while another is pending, because the path and the completion source are single
 * fields shared with the callback.
 */
using Android.App;
using Android.Content;
using Android.Net;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using Ninject;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using static BelnoTra.Hybrid.HybridBridge.HybridBridgeLocalServer;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class FilePicker : IFilePicker
    {
        /// <summary>
        /// Carries the source path from BrowseAndSaveFile to OnActivityResult, which reads it once
        /// the user has chosen where to save.
        /// </summary>
        private string filePath = "";

        /// <summary>
        /// Request code sent with the intent; OnActivityResult writes the file only when the code
        /// it receives equals this value.
        /// </summary>
        public static int REQUEST_FOLDER_SAVE_FILE = 2;

        /// <summary>
        /// Completed by OnActivityResult with true, false or the copy exception; each new
        /// BrowseAndSaveFile call replaces it.
        /// </summary>
        private TaskCompletionSource<bool> browseAndSaveFileTaskCompletionSource;

        /// <summary>
        /// Returns true only when read permission is Denied and ShouldShowRationale is true;
        /// Granted, or Denied without a rationale, gives false.
        /// </summary>
        public bool IsStorageReadPermissionDenied()
        {
            var storageReadPermissionStatus = Permissions.CheckStatusAsync<Permissions.StorageRead>().GetAwaiter().GetResult();
            return (storageReadPermissionStatus == PermissionStatus.Denied && Permissions.ShouldShowRationale<Permissions.StorageRead>());
        }

        public bool IsStorageWritePermissionDenied()
        {
            var storageWritePermissionStatus = Permissions.CheckStatusAsync<Permissions.StorageWrite>().GetAwaiter().GetResult();
            return (storageWritePermissionStatus == PermissionStatus.Denied && Permissions.ShouldShowRationale<Permissions.StorageWrite>());
        }

        public async Task<bool> BrowseAndSaveFile(string filePath)
        {
            browseAndSaveFileTaskCompletionSource = new TaskCompletionSource<bool>();
            ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
            {
                this.filePath = filePath;
                var intent = new Intent(Intent.ActionCreateDocument);
                // An unmapped extension keeps the "application/zip" type.
                string mimeTypeMapping = "application/zip";
                // Path.GetExtension keeps the leading dot, so a path ending in report.pdf looks up
                // ".pdf" in MimeTypeMappings.
                mimeTypeMapping = MimeTypeMappings.TryGetValue(System.IO.Path.GetExtension(filePath), out var mappedType) ? mappedType : mimeTypeMapping;

                intent.SetType(mimeTypeMapping);
                intent.PutExtra(Intent.ExtraTitle, System.IO.Path.GetFileName(filePath));
                BaseApp.GetInstance().GetCurrentActivity().StartActivity(intent, REQUEST_FOLDER_SAVE_FILE, this.OnActivityResult);
            });
            // Waits until OnActivityResult sets a result, which happens only after the user leaves
            // the create-document screen.
            return await browseAndSaveFileTaskCompletionSource.Task;
        }

        private void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent data)
        {
            // Stays null unless data is present, the request code matches and the user confirmed
            // with Ok, so a cancelled or mismatched result ends in false below.
            string uri = null;
            if (data != null)
            {
                if (requestCode == REQUEST_FOLDER_SAVE_FILE)
                {
                    if (resultCode == global::Android.App.Result.Ok)
                    {
                        uri = data.DataString;
                        global::Android.Net.Uri fileUri = global::Android.Net.Uri.Parse(data.DataString);

                        Stream outputStream = BaseApp.GetInstance().GetCurrentActivity().ContentResolver.OpenOutputStream(fileUri, "w");
                        try
                        {
                            // The whole source file is read into memory before it is copied to the
                            // chosen document.
                            var fileBytes = System.IO.File.ReadAllBytes(this.filePath);
                            Stream fileStream = new MemoryStream(fileBytes);

                            fileStream.CopyTo(outputStream);
                            outputStream.Flush();
                        }
                        catch (Exception exception)
                        {
                            // A failed copy fails the pending save instead of leaving it waiting.
                            browseAndSaveFileTaskCompletionSource.SetException(exception);
                            return;
                        }
                        finally
                        {
                            // Also runs before the early return in the catch block, so the output
                            // stream is closed on success and on failure.
                            outputStream.Close();
                        }
                    }
                }
            }
            if (string.IsNullOrEmpty(uri))
            {
                browseAndSaveFileTaskCompletionSource.SetResult(false);
                return;
            }
            browseAndSaveFileTaskCompletionSource.SetResult(true);
        }

        public FileData PickFile(string[] allowedTypes=null)
        {
            FileData fileData = null;
            Xamarin.Essentials.MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var storageReadPermissionStatus = await Permissions.CheckStatusAsync<Permissions.StorageRead>();
                if (storageReadPermissionStatus == PermissionStatus.Denied && !Permissions.ShouldShowRationale<Permissions.StorageRead>())
                {
                    storageReadPermissionStatus = await Permissions.RequestAsync<Permissions.StorageRead>();
                }
                if (storageReadPermissionStatus == PermissionStatus.Granted)
                {
                    FileResult pickResult;
                    if (allowedTypes?.Length == 1 && allowedTypes.Contains("image/*"))
                    {
                        pickResult = await MediaPicker.PickPhotoAsync();
                    } else
                    {
                        pickResult = await Xamarin.Essentials.FilePicker.PickAsync(new Xamarin.Essentials.PickOptions()
                        {
                            FileTypes = new Xamarin.Essentials.FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                            {
                                { DevicePlatform.Android, allowedTypes }
                            })
                        });
                    }
                    if (pickResult != null)
                    {
                        // DataStream is opened here and handed to the caller still open, so the
                        // caller must dispose it.
                        fileData = new FileData()
                        {
                            FileName = pickResult.FileName,
                            FilePath = pickResult.FullPath,
                            DataStream = await pickResult.OpenReadAsync()
                        };
                    }
                }
                else
                {
                    throw new Exception("PermissionDenied");
                }
            }).GetAwaiter().GetResult();
            return fileData;
        }

        public string[] GetAllowedFileTypes(Enums.FileTypes fileTypes)
        {
            List<string> allowedFileTypes = new List<string>();

            if (fileTypes.HasFlag(Enums.FileTypes.Images))
            {
                allowedFileTypes.Add("image/*");
            }

            if (fileTypes.HasFlag(Enums.FileTypes.PDF))
            {
                allowedFileTypes.Add("application/pdf");
            }

            if (fileTypes.HasFlag(Enums.FileTypes.ZIP))
            {
                allowedFileTypes.Add("application/zip");
                allowedFileTypes.Add("application/x-zip-compressed");
            }
            return allowedFileTypes.ToArray();
        }

    }
}
