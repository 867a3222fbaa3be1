/*
 * Static helpers shared by shell startup and the bridge services: environment-specific endpoint
 * selection, environment-prefixed version settings, error translation for Refit and web
 * exceptions, folder copy and clearing, and chunked transfers. Downloads pull byte ranges through
 * a caller-supplied function into a GUID-named temp file, and uploads push file ranges through
 * FilesApiService. Both size each next chunk from the speed measured on the last one. They report
 * only through caller callbacks and check cancellation between chunks.
 */
using Newtonsoft.Json;
using CalnoMex.Shell.ApiService;
using CalnoMex.Shell.Model;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using BelnoTra.Hybrid.HybridBridge;
using Refit;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using Ninject;
using BelnoTra.Hybrid.Enums;
using System.IO.Compression;
using System.Collections.Generic;

namespace CalnoMex.Shell
{
    public static class ShellHelper
    {
        /// <summary>
        /// Set by ShellStartup.RegisterHybridBridge, which must run before ShellStartup opens any
        /// page through it.
        /// </summary>
        public static HybridBridgeLocalServer CurrentHybridBridgeServer;

        public static string HOSTING_URL
        {
            get { return "http://127.0.0.1"; }
        }

        public static ushort PORT_NUMBER
        {
            get { return 55551; }
        }

        /// <summary>
        /// Working database in the application data folder; SetupWorkingDatabase deletes it on
        /// every start and then refreshes it from LOCAL_DB_FILE_PATH.
        /// </summary>
        public static string WORKING_DB_FILE_PATH
        {
            get { return Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME); }
        }

        public static string LOCAL_DB_FILE_PATH
        {
            get { return Path.Combine(Constants.LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME); }
        }

        public static string TEMP_DB_FILE_PATH
        {
            get { return Path.Combine(Constants.TEMP_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME); }
        }

        /// <summary>
        /// Empties the folder but keeps it: files go first, then each subfolder with its contents.
        /// A missing folder makes the enumeration throw DirectoryNotFoundException.
        /// </summary>
        public static void DeleteFolder(string folderPath)
        {
            var dirInfo = new DirectoryInfo(folderPath);

            foreach (var file in dirInfo.EnumerateFiles())
            {
                file.Delete();
            }

            foreach (var dir in dirInfo.EnumerateDirectories())
            {
                dir.Delete(true);
            }
        }
        /// <summary>
        /// Recurses depth-first, so source/a.txt and source/sub/b.txt land at dest/a.txt and
        /// dest/sub/b.txt. A missing source returns without creating anything. With
        /// overrideIfExists false, File.Copy throws IOException on the first target that already
        /// exists.
        /// </summary>
        public static void CopyFolder(string sourceFolderPath, string destinationFolderPath, bool overrideIfExists)
        {
            // create destination folder if it's NOT already exists
            if (!Directory.Exists(sourceFolderPath))
            {
                return;
            }
            if (!Directory.Exists(destinationFolderPath))
            {
                Directory.CreateDirectory(destinationFolderPath);
            }

            // copy files of source folder to destination folder
            foreach (string file in Directory.GetFiles(sourceFolderPath))
            {
                var fileName = Path.GetFileName(file);
                var itemPath = Path.Combine(destinationFolderPath, fileName);
                File.Copy(file, itemPath, overrideIfExists);
            }

            //copy sub-folders of source folder to destination folder
            foreach (string directory in Directory.GetDirectories(sourceFolderPath))
            {
                var directoryName = Path.GetFileName(directory);
                var itemPath = Path.Combine(destinationFolderPath, directoryName);
                CopyFolder(directory, itemPath, overrideIfExists);
            }
        }


        /// <summary>
        /// A Refit ApiException reports its response body, or its Message when the body is empty,
        /// after the prefix "Server error: ". Any other exception reports the message of its direct
        /// inner exception if there is one, and otherwise its own.
        /// </summary>
        public static string ExtractErrorMessage(Exception ex)
        {
            var apiEx = ex as ApiException;
            if (apiEx != null)
            {
                return $"Server error: {(string.IsNullOrEmpty(apiEx.Content) ? apiEx.Message : apiEx.Content)}";
            }
            else if (ex.InnerException != null)
            {
                return ex.InnerException.Message;
            }

            return ex.Message;
        }

        /// <summary>
        /// Defaults to 500. A Refit ApiException gives its own status. A direct inner WebException
        /// is mapped from its transport status, for example NameResolutionFailure to 502, and
        /// statuses not listed stay 500.
        /// </summary>
        public static HttpStatusCode ExtractErrorCode(Exception ex)
        {
            var errorCode = HttpStatusCode.InternalServerError;
            var apiEx = ex as ApiException;
            if (apiEx != null)
            {
                errorCode = apiEx.StatusCode;
            }
            else if (ex.InnerException != null)
            {
                var innerEx = ex.InnerException as WebException;
                if (innerEx != null)
                {
                    switch (innerEx.Status)
                    {
                        case WebExceptionStatus.ConnectFailure:
                        case WebExceptionStatus.SendFailure:
                            errorCode = HttpStatusCode.ServiceUnavailable;
                            break;
                        case WebExceptionStatus.NameResolutionFailure:
                            errorCode = HttpStatusCode.BadGateway;
                            break;
                        case WebExceptionStatus.Timeout:
                            errorCode = HttpStatusCode.RequestTimeout;
                            break;
                    }
                }
            }

            return errorCode;
        }

        /// <summary>
        /// With EnvironmentName set to "prod", the CALNOMEX_SERVICE_URL process variable overrides
        /// the built-in production URL whenever it is set, and unknown names fall back to dev.
        /// GetAuthenServiceUrl does the same with CALNOMEX_IDENTITY_URL.
        /// </summary>
        public static string GetServiceUrl()
        {
            switch (EnvironmentVariables.EnvironmentName.ToLower())
            {
                case "dev":
                    return EnvironmentVariables.DevServiceUrl;
                case "test":
                    return EnvironmentVariables.TestServiceUrl;
                case "beta":
                    return EnvironmentVariables.BetaServiceUrl;
                case "prod":
                    return Environment.GetEnvironmentVariable("CALNOMEX_SERVICE_URL") ?? EnvironmentVariables.ProdServiceUrl;
                default:
                    return EnvironmentVariables.DevServiceUrl;
            }
        }

        public static string GetAuthenServiceUrl()
        {
            switch (EnvironmentVariables.EnvironmentName.ToLower())
            {
                case "dev":
                    return EnvironmentVariables.DevAuthenServiceUrl;
                case "test":
                    return EnvironmentVariables.TestAuthenServiceUrl;
                case "beta":
                    return EnvironmentVariables.BetaAuthenServiceUrl;
                case "prod":
                    return Environment.GetEnvironmentVariable("CALNOMEX_IDENTITY_URL") ?? EnvironmentVariables.ProdAuthenServiceUrl;
                default:
                    return EnvironmentVariables.DevAuthenServiceUrl;
            }
        }

        public static string GetViewVersion()
        {
            var appSettings = ImplementationKernel.Kernel.Get<IAppSettings>();
            return appSettings.GetValueOrDefault($"{EnvironmentVariables.EnvironmentName}.ViewVersion", "0.0.0.0", EnvironmentVariables.EnvironmentName);
        }

        public static string GetPreviousShellVersion()
        {
            var appSettings = ImplementationKernel.Kernel.Get<IAppSettings>();
            return appSettings.GetValueOrDefault($"{EnvironmentVariables.EnvironmentName}.PreviousShellVersion", "0.0.0.0", EnvironmentVariables.EnvironmentName);
        }

        public static void SetViewVersion(string newVersion)
        {
            var appSettings = ImplementationKernel.Kernel.Get<IAppSettings>();
            appSettings.AddOrUpdateValue($"{EnvironmentVariables.EnvironmentName}.ViewVersion", newVersion, EnvironmentVariables.EnvironmentName);
        }

        public static void SetPreviousShellVersion(string newVersion)
        {
            var appSettings = ImplementationKernel.Kernel.Get<IAppSettings>();
            appSettings.AddOrUpdateValue($"{EnvironmentVariables.EnvironmentName}.PreviousShellVersion", newVersion, EnvironmentVariables.EnvironmentName);
        }

        /// <summary>
        /// With ClientApplicationId 3 and environment "prod", the key "token" becomes
        /// "3.prod.token".
        /// </summary>
        public static string GenerateLocalKey(string key)
        {
            var clientId = EnvironmentVariables.ClientApplicationId;
            var envName = EnvironmentVariables.EnvironmentName;
            return string.Format("{0}.{1}.{2}", clientId, envName, key);
        }

        /// <summary>
        /// Decided by SettingsApiService.Ping alone: only 200 OK counts. Any exception, such as a
        /// connection failure, is swallowed and reported as unreachable.
        /// </summary>
        public static bool IsServiceReachable(string url)
        {
            try
            {
                var result = SettingsApiService.Ping();
                if (result.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Calls funcDownloadFileAsync with the same fileId and advancing ranges, appends each body
        /// to fileId.temp in tempFolder, and reports progress after every chunk. A chunk shorter
        /// than requested ends the loop: the file is renamed to the server-supplied name and
        /// reported at 100 percent. Non-200 responses throw. Cancellation is checked only before
        /// each request and leaves the .temp file in place.
        /// </summary>
        public static void DownloadFileInChunks(string tempFolder, Func<string, string, HttpResponseMessage> funcDownloadFileAsync, Action<DownloadingResult> actionDownloadComplete, CancellationToken cancellation, Action<HttpResponseMessage> validateResponseFunc = null)
        {
            var chunkSize = 102400;
            // A new GUID on every call, so separate downloads into one folder write to separate
            // temp files.
            var fileId = Guid.NewGuid().ToString();
            var offset = 0;
            var downloadedSize = 0L;
            string fileName = "";
            long totalSize = 0;

            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }

            while (!cancellation.IsCancellationRequested)
            {
                var sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // The first request is "bytes=0-102400 ", and each later one starts at the
                // previous offset plus the requested size.
                var range = $"bytes={offset}-{offset + chunkSize} ";

                var response = funcDownloadFileAsync(fileId, range);

                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new Exception(response.StatusCode.ToString());
                }

                var fileData = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

                downloadedSize += fileData.Length;

                // Name and size come from the first response that carries the X-File-Name and
                // X-File-Size headers and are then kept. A non-numeric size makes Int64.Parse
                // throw.
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = response.Headers.Contains("X-File-Name") ? response.Headers.GetValues("X-File-Name").FirstOrDefault() : null;
                }
                if (totalSize == 0)
                {
                    totalSize = response.Headers.Contains("X-File-Size") ? Int64.Parse(response.Headers.GetValues("X-File-Size").FirstOrDefault()) : 0;
                }

                // Runs before this chunk is written, so throwing from it aborts the download
                // without appending the chunk.
                if (validateResponseFunc != null)
                {
                    validateResponseFunc(response);
                }

                if (!string.IsNullOrEmpty(fileId))
                {
                    var downloadingResult = new DownloadingResult
                    {
                        FilePath = Path.Combine(tempFolder, fileId + ".temp")
                    };

                    // An empty body appends nothing and, being below the chunk size, ends the
                    // download.
                    if (fileData.Length > 0)
                    {
                        using (var fs = new FileStream(downloadingResult.FilePath, FileMode.Append))
                        {
                            fs.Write(fileData, 0, fileData.Length);
                        }
                    }
                    sw.Stop();
                    var elapsedTime = sw.Elapsed;
                    // KB per second for this chunk alone: 102400 bytes in 0.5 s gives 100 / 0.5 =
                    // 200.
                    downloadingResult.DownloadSpeedInKb = (int)Math.Round((fileData.Length / Math.Pow(1024, 1)) / elapsedTime.TotalSeconds);

                    if (fileData.Length < chunkSize)
                    {
                        // CombineWithinFolder rejects names that resolve outside tempFolder, and
                        // File.Move throws if a file with that name already exists. The final size
                        // comes from X-File-Size, not from the bytes counted.
                        var newFilePath = CombineWithinFolder(tempFolder, fileName);
                        File.Move(downloadingResult.FilePath, newFilePath);
                        downloadingResult.DownloadedSizeInMb = (int)Math.Round((totalSize / Math.Pow(1024, 2)));
                        downloadingResult.FinishPercentage = 100;
                        downloadingResult.RemainingTimeInMiniutes = 0;
                        downloadingResult.FilePath = newFilePath;

                        actionDownloadComplete(downloadingResult);
                        break;
                    }
                    else
                    {
                        // Capped at 99 so that only the last chunk reports 100; offset 0 plus
                        // 102400 out of a 1,024,000 total gives 10.
                        downloadingResult.FinishPercentage = Math.Min(99, (int)Math.Floor((((float)(offset + chunkSize) / totalSize) * 100)));
                        // Remaining KB divided by speed and by 60, then truncated: 9,216,000 bytes
                        // left at 200 KB/s is 45 seconds, which truncates to 0 and is shown as 1.
                        var remaining = (int)((totalSize - downloadedSize) / Math.Pow(1024, 1) / downloadingResult.DownloadSpeedInKb / 60);
                        downloadingResult.RemainingTimeInMiniutes = remaining == 0 ? 1 : remaining;
                        downloadingResult.DownloadedSizeInMb = (int)Math.Round((downloadedSize) / Math.Pow(1024, 2));

                        actionDownloadComplete(downloadingResult);

                        // Advances by the requested size, not by the bytes received.
                        offset += chunkSize;
                        //Continue response to next chunk
                        chunkSize = CalculateNextChunkSize(downloadingResult.DownloadSpeedInKb);
                    }
                }
                else
                {
                    throw new Exception($"Cannot locate file with fileId={fileId}");
                }
            }
        }

        /// <summary>
        /// Accepts the combined path only if its full form lies inside the full base path, and the
        /// prefix test ignores case. The base gets one trailing separator so that a base of "tmp"
        /// can't match "tmp2". A name of "../x.txt", an absolute path elsewhere, or an empty name
        /// (which resolves to the base itself) throws InvalidOperationException. A null name makes
        /// Path.Combine throw ArgumentNullException, and an empty base means the current directory.
        /// </summary>
        private static string CombineWithinFolder(string baseFolder, string relativePath)
        {
            var combinedPath = Path.Combine(baseFolder, relativePath);
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(combinedPath);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Invalid file name: {relativePath}");
            }
            return combinedPath;
        }

        /// <summary>
        /// Three seconds of data at the measured speed, clamped to 30 KB–3 MB: 200 KB/s gives
        /// 614,400 bytes, 2,000 KB/s clamps to 3,145,728, and 0 gives 30,720.
        /// </summary>
        private static int CalculateNextChunkSize(int downloadSpeedInKb)
        {
            var minimumByteSize = 30720; //30KB

            var maximumByteSize = 3145728; //3MB

            //Choose chunk size = 3 times download speed
            var chunkSize = (downloadSpeedInKb * 3 * 1024);

            if (chunkSize > maximumByteSize)
            {
                return maximumByteSize;
            }

            if (chunkSize < minimumByteSize)
            {
                return minimumByteSize;
            }

            return chunkSize;
        }

        /// <summary>
        /// Sends one file as sequential chunks that share one GUID, each labelled "bytes
        /// start-end/total" with an inclusive end; for a 250,000-byte file the first is "bytes
        /// 0-102399/250000". actionNotify gets the bytes sent, whether the read was shorter than
        /// requested, and the elapsed time. The next buffer is sized from this chunk's speed.
        /// </summary>
        private static void UploadFileInChunks(UploadingFileInfo file, string storageIdentifier, Action<int, bool, TimeSpan> actionNotify, CancellationToken cancellation)
        {
            var chunkSize = 102400;
            var fileId = Guid.NewGuid().ToString();
            long offset = 0;

            using (var fileStream = new FileStream(file.Path, FileMode.Open))
            using (var reader = new BinaryReader(fileStream))
            {
                byte[] buffer = new byte[chunkSize];
                int bytesRead;

                while (!cancellation.IsCancellationRequested && (bytesRead = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    var currentChunkStopwatch = new System.Diagnostics.Stopwatch();
                    currentChunkStopwatch.Start();

                    long rangeStart = offset;
                    long rangeEnd = rangeStart + bytesRead - 1;

                    if (bytesRead < chunkSize)
                    {
                        // Trims a short read so that only the bytes actually read are sent.
                        Array.Resize(ref buffer, bytesRead);
                    }
                    offset += bytesRead;

                    long totalSize = fileStream.Length;

                    var range = $"bytes {rangeStart}-{rangeEnd}/{totalSize}";
                    var relativePath = Path.Combine(file.UploadFolderPath, file.UploadFileName);
                    FilesApiService.UploadFileInChunks(fileId, relativePath, range, buffer, storageIdentifier);
                    currentChunkStopwatch.Stop();


                    actionNotify(bytesRead, bytesRead < chunkSize, currentChunkStopwatch.Elapsed);

                    var elapsedTime = currentChunkStopwatch.Elapsed;
                    var uploadSpeedInKb = (int)Math.Round((bytesRead / Math.Pow(1024, 1)) / elapsedTime.TotalSeconds);
                    chunkSize = CalculateNextChunkSize(uploadSpeedInKb);
                    //Continue response to next chunk
                    buffer = new byte[chunkSize];
                }
            }
        }

        /// <summary>
        /// First expands the list into files, taken directly or recursively from folders, and sums
        /// their sizes into one shared UploadingResult. It then uploads the files one at a time,
        /// updates that object after every chunk and passes it to actionNotify. Paths that are
        /// neither a file nor a folder are skipped, and cancellation returns without a further
        /// notification.
        /// </summary>
        public static void UploadMultipleFilesInChunks(List<string> fileOrFolderList, string storageIdentifier, Action<UploadingResult> actionNotify, CancellationToken cancellation)
        {
            UploadingResult uploadingResult = new UploadingResult();
            foreach (var fileOrFolder in fileOrFolderList)
            {
                if (cancellation.IsCancellationRequested)
                {
                    return;
                }

                if (File.Exists(fileOrFolder))
                {
                    var fileInfo = new FileInfo(fileOrFolder);
                    uploadingResult.Files.Add(new UploadingFileInfo
                    {
                        Path = fileOrFolder,
                        UploadFolderPath = string.Empty,
                        UploadFileName = Path.GetFileName(fileOrFolder),
                        Size = fileInfo.Length
                    });
                    uploadingResult.TotalSize += fileInfo.Length;
                }
                else if (Directory.Exists(fileOrFolder))
                {
                    // The folder's own name heads the upload path: for folder "/data/photos", the
                    // file "/data/photos/sub/a.jpg" gets "photos/sub" and a file directly inside
                    // gets "photos".
                    var filesInFolder = Directory.EnumerateFiles(fileOrFolder, "*.*", SearchOption.AllDirectories).ToArray();
                    for (var i = 0; i < filesInFolder.Length; i++)
                    {
                        if (cancellation.IsCancellationRequested)
                        {
                            return;
                        }

                        var itemFilePath = filesInFolder[i];
                        var fileInfo = new FileInfo(itemFilePath);
                        uploadingResult.Files.Add(new UploadingFileInfo
                        {
                            Path = fileInfo.FullName,
                            UploadFolderPath = Path.Combine(new DirectoryInfo(fileOrFolder).Name, Path.GetDirectoryName(fileInfo.FullName).Replace(fileOrFolder, "").TrimStart('/', '\\')),
                            UploadFileName = fileInfo.Name,
                            Size = fileInfo.Length
                        });
                        uploadingResult.TotalSize += fileInfo.Length;
                    }
                }
            }

            if (cancellation.IsCancellationRequested)
            {
                return;
            }

            if (uploadingResult.Files.Count > 0)
            {
                uploadingResult.NumberOfUploadedFiles = 0;
                foreach (var file in uploadingResult.Files)
                {
                    if (cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    // A file counts as uploaded once a short final read is reported, and the speed
                    // comes from the latest chunk alone.
                    UploadFileInChunks(file, storageIdentifier, (bytesRead, isFileUploadCompleted, ts) => {
                        if (isFileUploadCompleted)
                        {
                            uploadingResult.NumberOfUploadedFiles++;
                        }

                        uploadingResult.UploadedSize += bytesRead;

                        uploadingResult.UploadSpeedInKb = (int)Math.Round((bytesRead / Math.Pow(1024, 1)) / ts.TotalSeconds);
                        // For example, 9,216,000 bytes left at 150 KB/s gives 9,000 / 150 = 60
                        // seconds, which is 1 minute.
                        uploadingResult.RemainingTimeInMiniutes = (int)((uploadingResult.TotalSize - uploadingResult.UploadedSize) / Math.Pow(1024, 1) / uploadingResult.UploadSpeedInKb / 60);

                        actionNotify(uploadingResult);
                    }, cancellation);

                }
            }
        }

        /// <summary>
        /// Polls once a second and reports each result before acting on it. Error throws with the
        /// process messages. Finished, ReadyForFiling and Filing end the loop after one more sleep.
        /// Other statuses keep polling until cancellation, which ends the loop quietly.
        /// </summary>
        public static void MonitorProcess(int processIdentifier, Func<int, LongProcessInfoDto> funcCheckProcessStatusAsync, Action<LongProcessInfoDto> actionProgressReport, CancellationToken cancellation)
        {
            var processFinish = false;
            while (!cancellation.IsCancellationRequested && !processFinish)
            {
                var result = funcCheckProcessStatusAsync(processIdentifier);
                actionProgressReport(result);
                switch (result.ProcessStatus)
                {
                    case ProcessStatus.Error:
                        throw new Exception(result.Messages);
                    case ProcessStatus.Finished:
                    case ProcessStatus.ReadyForFiling:
                    case ProcessStatus.Filing:
                        processFinish = true;
                        break;
                }
                Thread.Sleep(1000);
            }
        }
    }
}
