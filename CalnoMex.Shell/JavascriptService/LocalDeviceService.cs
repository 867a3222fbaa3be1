/*
 * Exposes device, storage, settings and update operations to the hybrid JavaScript layer as static
 * methods that each return a JavascriptServiceResult. Most methods run their work inside
 * PerformAction; the camera-availability, URL, file-opening and NFC calls use
 * PerformActionInMainThread and block until it completes. Platform features are resolved from
 * ImplementationKernel on every call. Paths come from the shared Constants fields, and
 * SetAppSettingValue or RemoveAppSettingValue can change the local data path that other code
 * reads. DownloadViewEngine and UpgradeViewEngine replace the view engine and hand control to
 * ShellStartup or the bridge server.
 */
using Ninject.Parameters;
using Newtonsoft.Json;
using CalnoMex.Shell.ApiService;
using CalnoMex.Shell.Model;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Bridge;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Essentials;
using BelnoTra.Hybrid.Utilities;
using Newtonsoft.Json.Converters;
using Ninject;
using Polly;
using Polly.Registry;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;

namespace CalnoMex.Shell.JavascriptService
{
    public class LocalDeviceService : BaseJavascriptService
    {
        /// <summary>
        /// In-memory key/value store shared by every caller for the life of the process; unlike app
        /// settings it is never written to IAppSettings, so values are lost when the process ends.
        /// </summary>
        public static Dictionary<string, object> AppVariables = new Dictionary<string, object>();

        #region Internal Functions

        /// <summary>
        /// Starts from the shell info supplied by IHybridApp and overwrites its three path fields
        /// with the current Constants values, so JavaScript sees any path changed by
        /// SetAppSettingValue.
        /// </summary>
        public static JavascriptServiceResult<ShellInfo> GetShellInfo()
        {
            return PerformAction(() =>
            {
                var shellInfo = ImplementationKernel.Kernel.Get<IHybridApp>().GetShellInfo();
                shellInfo.LocalDataPath = Constants.LOCAL_DATA_PATH;
                shellInfo.WorkingDataPath = Constants.WORKING_LOCAL_DATA_PATH;
                shellInfo.TempDataPath = Constants.TEMP_LOCAL_DATA_PATH;
                return ReturnResult(shellInfo);
            });
        }

        /// <summary>
        /// Returns directly without PerformAction; a fresh GUID in its default hyphenated string
        /// form.
        /// </summary>
        public static JavascriptServiceResult<string> GenerateUUID()
        {
            return ReturnResult(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Stores the value under the key "{EnvironmentName}.{settingKey}", so each environment
        /// keeps its own copy of the same setting.
        /// </summary>
        public static JavascriptServiceResult<bool> SetAppSettingValue(string settingKey, string settingValue)
        {
            return PerformAction(() =>
            {
                // LocalDataPath is matched case-insensitively and stored relative to the
                // application data folder. Example: folder "/data/app" and value
                // "/data/app/records" become "/records", then "records"; LOCAL_DATA_PATH becomes
                // "/data/app/records" and "records" is what gets persisted.
                if (string.Compare(settingKey, "LocalDataPath", true) == 0)
                {
                    var documentFolder = ImplementationKernel.Kernel.Get<IFileSystem>().GetApplicationDataFolder(EnvironmentVariables.EnvironmentName);
                    settingValue = settingValue.Replace(documentFolder, "").TrimStart('/').TrimStart('\\');
                    Constants.LOCAL_DATA_PATH = Path.Combine(documentFolder, settingValue);
                    // The directory is created here, so later file saves under LOCAL_DATA_PATH can
                    // rely on it existing.
                    if (!Directory.Exists(Constants.LOCAL_DATA_PATH))
                    {
                        Directory.CreateDirectory(Constants.LOCAL_DATA_PATH);
                    }
                }
                ImplementationKernel.Kernel.Get<IAppSettings>().AddOrUpdateValue($"{EnvironmentVariables.EnvironmentName}.{settingKey}", settingValue, EnvironmentVariables.EnvironmentName);
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Reads with the same environment-prefixed key that SetAppSettingValue writes; the default
        /// is returned when the key is absent.
        /// </summary>
        public static JavascriptServiceResult<string> GetAppSettingValue(string settingKey, string defaultSettingValue)
        {
            return ReturnResult(ImplementationKernel.Kernel.Get<IAppSettings>().GetValueOrDefault($"{EnvironmentVariables.EnvironmentName}.{settingKey}", defaultSettingValue, EnvironmentVariables.EnvironmentName));
        }

        public static JavascriptServiceResult<bool> RemoveAppSettingValue(string settingKey)
        {
            return PerformAction(() =>
            {
                // Clearing LocalDataPath also clears the in-memory path immediately instead of
                // waiting for a restart.
                if (string.Compare(settingKey, "LocalDataPath", true) == 0)
                {
                    Constants.LOCAL_DATA_PATH = "";
                }
                ImplementationKernel.Kernel.Get<IAppSettings>().Remove($"{EnvironmentVariables.EnvironmentName}.{settingKey}", EnvironmentVariables.EnvironmentName);
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Adds a new key or overwrites an existing one; the value is kept as the string passed in.
        /// </summary>
        public static JavascriptServiceResult<bool> SetAppVariable(string settingKey, string settingValue)
        {
            return PerformAction(() =>
            {
                if (!AppVariables.ContainsKey(settingKey))
                {
                    AppVariables.Add(settingKey, settingValue);
                }
                else
                {
                    AppVariables[settingKey] = settingValue;
                }
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// A missing key yields the caller's default rather than an error, so JavaScript can probe
        /// for optional variables.
        /// </summary>
        public static JavascriptServiceResult<object> GetAppVariable(string settingKey, object defaultSettingValue)
        {
            return PerformAction(() =>
            {
                if (!AppVariables.ContainsKey(settingKey))
                {
                    return ReturnResult(defaultSettingValue);
                }
                else
                {
                    return ReturnResult(AppVariables[settingKey]);
                }
            });
        }

        /// <summary>
        /// Removing a key that does not exist still reports true.
        /// </summary>
        public static JavascriptServiceResult<bool> RemoveAppVariable(string settingKey)
        {
            return PerformAction(() =>
            {
                if (AppVariables.ContainsKey(settingKey))
                {
                    AppVariables.Remove(settingKey);
                }
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<bool> OpenAppSetting()
        {
            return PerformAction(() =>
            {
                ImplementationKernel.Kernel.Get<IHybridApp>().OpenAppSetting();
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Returns an empty string when no camera is available or the capture produced no bytes,
        /// and throws "PermissionDenied" only when a camera exists but access is denied.
        /// </summary>
        public static JavascriptServiceResult<string> TakePicture()
        {
            return PerformAction(() =>
            {
                if(ImplementationKernel.Kernel.Get<ICamera>().IsCameraAvailable)
                {
                    if(!ImplementationKernel.Kernel.Get<ICamera>().IsPermissionDenied())
                    {
                        byte[] imagedata = ImplementationKernel.Kernel.Get<ICamera>().TakePhotoAsBytes();
                        if(imagedata != null && imagedata.Length > 0)
                        {
                            // A GUID name avoids collisions between captures; the file lands in
                            // the temp data folder and its full path is returned to JavaScript.
                            string fileName = $"{Guid.NewGuid().ToString()}.jpg";
                            string filePath = Path.Combine(Constants.TEMP_LOCAL_DATA_PATH, fileName);
                            ImplementationKernel.Kernel.Get<IFileSystem>().SaveFile(filePath, imagedata);
                            return ReturnResult(filePath);
                        }
                    } else
                    {
                        throw new Exception("PermissionDenied");
                    }
                }
                return ReturnResult("");
            });
        }

        /// <summary>
        /// Checks only the permission, not IsCameraAvailable, before scanning; the scanned text is
        /// returned as-is.
        /// </summary>
        public static JavascriptServiceResult<string> ScanQrcode()
        {
            return PerformAction(() =>
            {
                if (!ImplementationKernel.Kernel.Get<ICamera>().IsPermissionDenied())
                {
                    return ReturnResult(ImplementationKernel.Kernel.Get<ICamera>().ScanQrcode());
                } else
                {
                    throw new Exception("PermissionDenied");
                }
            });
        }

        public static JavascriptServiceResult<bool> IsCameraAvailable()
        {
            return PerformActionInMainThread(() =>
            {
                return ReturnResult(ImplementationKernel.Kernel.Get<ICamera>().IsCameraAvailable);
            }).GetAwaiter().GetResult();
        }

        public static JavascriptServiceResult<bool> OpenExternalUrl(string url)
        {
            return PerformActionInMainThread(() =>
            {
                ImplementationKernel.Kernel.Get<IHybridApp>().OpenExternalUrl(url);
                return ReturnResult(true);
            }).GetAwaiter().GetResult();
        }

        public static JavascriptServiceResult<bool> OpenInternalFile(string path)
        {
            return PerformActionInMainThread(() =>
            {
                ImplementationKernel.Kernel.Get<IHybridApp>().OpenInternalFile(path);
                return ReturnResult(true);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Listening starts only when NFC is both supported and enabled; otherwise false is
        /// returned and nothing is started.
        /// </summary>
        public static JavascriptServiceResult<bool> ScanNFC()
        {
            return PerformActionInMainThread(() =>
            {
                if (ImplementationKernel.Kernel.Get<INFC>().IsSupported && ImplementationKernel.Kernel.Get<INFC>().IsEnabled)
                {
                    ImplementationKernel.Kernel.Get<INFC>().StartListening();
                    return ReturnResult(true);
                }
                else
                {
                    return ReturnResult(false);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Uses the same supported-and-enabled guard as ScanNFC, so it returns false without
        /// stopping anything if NFC was turned off in the meantime.
        /// </summary>
        public static JavascriptServiceResult<bool> StopNFC()
        {
            return PerformActionInMainThread(() =>
            {
                if (ImplementationKernel.Kernel.Get<INFC>().IsSupported && ImplementationKernel.Kernel.Get<INFC>().IsEnabled)
                {
                    ImplementationKernel.Kernel.Get<INFC>().StopListening();
                    return ReturnResult(true);
                } 
                else
                {
                    return ReturnResult(false);
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns an anonymous object so JavaScript receives both flags in one call.
        /// </summary>
        public static JavascriptServiceResult<object> CheckNFC()
        {
            return PerformActionInMainThread(() =>
            {
                return ReturnResult<object>(new
                {
                    IsSupported = ImplementationKernel.Kernel.Get<INFC>().IsSupported,
                    IsEnabled = ImplementationKernel.Kernel.Get<INFC>().IsEnabled
                });
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Downloads the view engine archive in chunks into the application data folder, reports
        /// progress to the page, and on completion replaces the view engine folder contents and
        /// restarts the view engine.
        /// </summary>
        public static JavascriptServiceResult<bool> DownloadViewEngine()
        {
            return PerformAction(() =>
            {
                using (CancellationTokenSource cancellationTokenSource = new CancellationTokenSource())
                {
                    Version newViewVersion = null;
                    var appDataFolder = ImplementationKernel.Kernel.Get<IFileSystem>().GetApplicationDataFolder(EnvironmentVariables.EnvironmentName);
                    var viewEngineFolder = ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEngineFolder(EnvironmentVariables.EnvironmentName);
                    // The version announced here is the one every chunk response is later compared
                    // with.
                    var response = SettingsApiService.GetViewVersion();
                    if(response.ViewVersion != null && !string.IsNullOrEmpty(response.ViewVersion))
                    {
                        // If the text does not parse, newViewVersion stays null and the currently
                        // stored view version is kept later.
                        Version.TryParse(response.ViewVersion, out newViewVersion);
                    }
                    try
                    {
                        ShellHelper.DownloadFileInChunks(appDataFolder, (fileId, contentRanges) =>
                        {
                            return SettingsApiService.DownloadViewEngine(contentRanges);
                        }, (downloadingResult) =>
                        {
                            // Progress below 100 is forwarded to the page; at exactly 100 the
                            // archive is complete and installation begins.
                            if (downloadingResult.FinishPercentage == 100)
                            {
                                // When the view engine folder does not exist, nothing is extracted
                                // and the downloaded archive is left in place.
                                if (Directory.Exists(viewEngineFolder))
                                {
                                    // The folder itself is kept and only its contents are removed,
                                    // so extraction lands in an empty folder.
                                    DirectoryInfo directoryInfo = new DirectoryInfo(viewEngineFolder);
                                    foreach (FileInfo fileInfo in directoryInfo.EnumerateFiles())
                                    {
                                        fileInfo.Delete();
                                    }
                                    foreach (DirectoryInfo dir in directoryInfo.EnumerateDirectories())
                                    {
                                        dir.Delete(true);
                                    }
                                    System.IO.Compression.ZipFile.ExtractToDirectory(downloadingResult.FilePath, viewEngineFolder);
                                    // The archive is deleted only after a successful extraction.
                                    File.Delete(downloadingResult.FilePath);
                                    // Records the new version, or keeps the stored one when the
                                    // server's version could not be parsed.
                                    ShellHelper.SetViewVersion(newViewVersion?.ToString() ?? ShellHelper.GetViewVersion());
                                    ShellHelper.SetPreviousShellVersion(ImplementationKernel.Kernel.Get<IHybridApp>().GetShellInfo().ShellVersion);
                                    // Version and previous shell version are saved before this
                                    // call so the restarted view engine sees them.
                                    ShellStartup.UpgradeAndRunViewEngine(false);
                                }
                            }
                            else
                            {
                                // Calls the page's updatePercentage function, e.g.
                                // "updatePercentage(40);".
                                ShellHelper.CurrentHybridBridgeServer.ExecuteJavascript($"updatePercentage({downloadingResult.FinishPercentage});");
                            }
                        }, cancellationTokenSource.Token, (httpResponse) =>
                        {
                            // If the server starts serving a different view engine version partway
                            // through, the chunks would mix two archives; throwing aborts the
                            // download.
                            if (httpResponse.Headers.Contains("X-View-Engine-Version")
                                && httpResponse.Headers.GetValues("X-View-Engine-Version").FirstOrDefault() != response.ViewVersion)
                            {
                                throw new InvalidDataException("New view engine exist");
                            }
                        });
                    }
                    catch (InvalidDataException)
                    {
                        // The whole method is re-run, which fetches the newer version and starts
                        // the download again from the beginning.
                        return DownloadViewEngine();
                    }
                    return ReturnResult(true);
                }
            });
        }

        /// <summary>
        /// Path.Combine restarts at any rooted segment, so ["a", "/b", "c"] yields "/b/c" on
        /// Unix-style paths.
        /// </summary>
        public static JavascriptServiceResult<string> CombinePaths(JavascriptServiceParameter<string[]> model)
        {
            return PerformAction(() =>
            {
                return ReturnResult(Path.Combine(model.Data));
            });
        }

        public static JavascriptServiceResult<object> BrowseFile(FileValidation fileValidation = null)
        {
            // No validation means any file type; OnlyImage restricts the picker to images;
            // otherwise images and PDFs are offered.
            FileTypes fileAllowExtension = fileValidation == null ? FileTypes.Any : fileValidation.OnlyImage ? FileTypes.Image : FileTypes.ImageAndPdf;
            return PerformAction(() =>
            {
                if(!ImplementationKernel.Kernel.Get<IFilePicker>().IsStorageReadPermissionDenied())
                {
                    var file = ImplementationKernel.Kernel.Get<IFilePicker>().PickFile(ImplementationKernel.Kernel.Get<IFilePicker>().GetAllowedFileTypes(fileAllowExtension));
                    // A cancelled pick returns empty Data and File strings rather than an error.
                    if(file == null)
                    {
                        return ReturnResult<object>(new
                        {
                            Data = "",
                            File = ""
                        });
                    }
                    // The extension is lower-cased so ".JPG" and ".jpg" match the allowed lists
                    // below.
                    var extension = Path.GetExtension(file.FileName).ToLower();
                    // Size and extension checks run only when validation was supplied; the picker
                    // filter alone is not relied on.
                    if(fileValidation != null)
                    {
                        // MaxFileSize is compared with the stream length in bytes.
                        if(file.DataStream.Length > fileValidation.MaxFileSize)
                        {
                            throw new Exception("InvalidFileSize");
                        }
                        if(fileValidation.OnlyImage)
                        {
                            // The extension includes its dot, so each allowed entry is prefixed
                            // with "." before comparison.
                            if(!"jpg,jpeg,gif,png,bmp,heic"
                            .Split(',')
                            .Select(a => "." + a)
                            .ToList()
                            .Contains(extension))
                            {
                                throw new Exception("OnlyImageAcceptable");
                            }
                        }
                        else
                        {
                            // The image-or-PDF list also accepts ".tif" and ".pdf"; ".tiff" is not
                            // in the list and would be rejected.
                            if(!"jpg,jpeg,gif,png,bmp,heic,tif,pdf"
                            .Split(',')
                            .Select(a => "." + a)
                            .ToList()
                            .Contains(extension))
                            {
                                throw new Exception("OnlyImageOrPdfAcceptable");
                            }
                        }
                    }
                    // The copy keeps the original extension under a GUID name in the temp folder;
                    // Data is this copy's path and File is the original file name.
                    string fileName = $"{Guid.NewGuid().ToString()}{extension}";
                    string filePath = Path.Combine(Constants.TEMP_LOCAL_DATA_PATH, fileName);
                    // The whole stream is buffered in memory because SaveFile takes a byte array.
                    using(MemoryStream memoryStream = new MemoryStream())
                    {
                        file.DataStream.CopyTo(memoryStream);
                        var imagedata = memoryStream.ToArray();
                        ImplementationKernel.Kernel.Get<IFileSystem>().SaveFile(filePath, imagedata);
                    }
                    return ReturnResult<object>(new
                    {
                        Data = filePath,
                        File = file.FileName
                    });
                } else
                {
                    throw new Exception("PermissionDenied");
                }
            });
        }

        /// <summary>
        /// The picker's asynchronous save is blocked on so the result can be returned
        /// synchronously.
        /// </summary>
        public static JavascriptServiceResult<bool> BrowseAndSaveFile(string filePath)
        {
            return PerformAction(() =>
            {
                if(!ImplementationKernel.Kernel.Get<IFilePicker>().IsStorageWritePermissionDenied())
                {
                    return ReturnResult(ImplementationKernel.Kernel.Get<IFilePicker>().BrowseAndSaveFile(filePath).GetAwaiter().GetResult());
                } else
                {
                    throw new Exception("PermissionDenied");
                }
            });
        }

        /// <summary>
        /// destinationFolder is the path of the zip file itself; FileMode.Create replaces any
        /// existing file there.
        /// </summary>
        public static JavascriptServiceResult<bool> CompressFromFolder(string sourceFolderPath, string destinationFolder, string rootEntryName)
        {
            return PerformAction(() =>
            {
                using(FileStream fs = new FileStream(destinationFolder, FileMode.Create))
                {
                    using(ZipArchive zipArchive = new ZipArchive(fs, ZipArchiveMode.Update))
                    {
                        // Only files are enumerated, so empty directories do not appear in the
                        // archive.
                        foreach(string file in Directory.GetFiles(sourceFolderPath, "*.*", SearchOption.AllDirectories))
                        {
                            string fileName = Path.GetFileName(file);
                            // The entry path is rebuilt relative to the source folder. Example:
                            // source "/src", file "/src/a/b.txt", root "pkg" gives subFolder "a"
                            // and entry "pkg/a/b.txt"; a top-level file gives "pkg/b.txt".
                            string subFolder = Path.GetDirectoryName(file).Replace(sourceFolderPath, "").Trim('/').Trim('\\');
                            // Backslashes are converted so entry names use forward slashes on
                            // every platform.
                            using(Stream zipEntryStream = zipArchive.CreateEntry(Path.Combine(rootEntryName, subFolder, fileName).Replace("\\", "/")).Open())
                            {
                                // Each file is read fully into memory before being written to its
                                // entry.
                                using(MemoryStream memoryStream = new MemoryStream(File.ReadAllBytes(file)))
                                {
                                    memoryStream.CopyTo(zipEntryStream);
                                }
                            }
                        }
                    }
                }
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<bool> DecompressToFolders(string zipFile, string extractedToFolder)
        {
            return PerformAction(() =>
            {
                // This overload does not overwrite, so extraction fails if a file it would create
                // already exists in the target folder.
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, extractedToFolder);
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// A path that is neither a file nor a folder still returns true; folders are deleted with
        /// all their contents.
        /// </summary>
        public static JavascriptServiceResult<bool> DeleteFileOrFolder(string path)
        {
            return PerformAction(() =>
            {
                bool isFile = File.Exists(path);
                bool isFolder = Directory.Exists(path);
                if(isFile && File.Exists(path))
                {
                    File.Delete(path);
                } else if(isFolder && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Removes everything inside the folder but keeps the folder itself; a missing folder is
        /// treated as already empty.
        /// </summary>
        public static JavascriptServiceResult<bool> EmptyFolder(string path)
        {
            return PerformAction(() =>
            {
                if(Directory.Exists(path))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(path);
                    foreach(FileInfo fileInfo in directoryInfo.GetFiles())
                    {
                        fileInfo.Delete();
                    }
                    foreach(DirectoryInfo dirInfo in directoryInfo.GetDirectories())
                    {
                        dirInfo.Delete(true);
                    }
                }
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<bool> CopyFileOrFolder(string fileOrFolderPath, string newFileOrFolderPath)
        {
            return PerformAction(() =>
            {
                bool isFile = File.Exists(fileOrFolderPath);
                bool isFolder = Directory.Exists(fileOrFolderPath);
                // The destination's parent directory is created first so File.Copy does not fail
                // on a missing folder; an existing destination file is overwritten.
                if(isFile)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(newFileOrFolderPath));
                    File.Copy(fileOrFolderPath, newFileOrFolderPath, true);
                } else if(isFolder)
                {
                    ShellHelper.CopyFolder(fileOrFolderPath, newFileOrFolderPath, true);
                }
                // A source that does not exist copies nothing and still returns true.
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Creating a folder that already exists is a no-op returning true.
        /// </summary>
        public static JavascriptServiceResult<bool> CreateFolder(string folderPath)
        {
            return PerformAction(() =>
            {
                if(!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Returns true when the path exists as either a file or a folder.
        /// </summary>
        public static JavascriptServiceResult<bool> IsFileOrFolderExisted(string fileOrFolderPath)
        {
            return PerformAction(() =>
            {
                bool isFile = File.Exists(fileOrFolderPath);
                bool isFolder = Directory.Exists(fileOrFolderPath);
                bool isExistPath = false;
                if(isFile)
                {
                    isExistPath = File.Exists(fileOrFolderPath);
                } else if(isFolder)
                {
                    isExistPath = Directory.Exists(fileOrFolderPath);
                }
                return ReturnResult(isExistPath);
            });
        }

        /// <summary>
        /// Reports whether the configured service URL can currently be reached.
        /// </summary>
        public static JavascriptServiceResult<bool> PingServer()
        {
            return PerformAction(() =>
            {
                return ReturnResult(ShellHelper.IsServiceReachable(ShellHelper.GetServiceUrl()));
            });
        }

        /// <summary>
        /// The upgrade level is converted to an int through GetHashCode so JavaScript receives a
        /// number; the out version is discarded.
        /// </summary>
        public static JavascriptServiceResult<int> CheckUpgradeLevel()
        {
            return PerformAction(() =>
            {
                Version newViewVersion = null;
                return ReturnResult(ShellStartup.CheckUpgradeLevel(out newViewVersion).GetHashCode());
            });
        }

        /// <summary>
        /// Fetches installer.html from the service and saves it into the view engine folder,
        /// overwriting any existing copy, then points the bridge server at it.
        /// </summary>
        public static JavascriptServiceResult<bool> UpgradeViewEngine()
        {
            return PerformAction(() =>
            {
                string response;
                using (HttpClient httpClient = new HttpClient())
                {
                    response = httpClient.GetStringAsync(new Uri($"{ShellHelper.GetServiceUrl()}/installer.html")).GetAwaiter().GetResult();
                }
                File.WriteAllText(Path.Combine(ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEngineFolder(EnvironmentVariables.EnvironmentName), "installer.html"), response);

                // The navigation is queued on the main thread and not awaited, so true is returned
                // before the installer page opens.
                ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                {
                    ShellHelper.CurrentHybridBridgeServer.OpenUrl($"{ShellHelper.CurrentHybridBridgeServer.Protocol}/installer.html");
                });
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Replaces the whole translation table; ToDictionary throws if the list contains the same
        /// key twice, leaving the previous table in place.
        /// </summary>
        public static JavascriptServiceResult<bool> SetTranslations(JavascriptServiceParameter<List<KeyValuePair<string, string>>> translation)
        {
            return PerformAction(() =>
            {
                TranslationHelper.Translations = translation.Data.ToDictionary(x => x.Key, x => x.Value);
                return ReturnResult(true);
            });
        }
        #endregion
    }
}
