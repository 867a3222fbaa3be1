/*
 * Gives the page the server's file, task-queue, licence and user-info calls as static methods.
 * Each one wraps its work in PerformAction and builds its value with ReturnResult. The
 * long-running calls run with CancellationToken.None, so the page's call stays open until they
 * finish. Uploads, downloads and queue monitoring send intermediate percentages to the page by
 * running updatePercentage through the current bridge server.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Threading;
using CalnoMex.Shell.ApiService;
using CalnoMex.Shell.Model;

namespace CalnoMex.Shell.JavascriptService
{
    /// <summary>
    /// The page's way to the server's files, task queues, licence and user info. Progress reaches
    /// the page as updatePercentage(n).
    /// </summary>
    public class SyncDataService : BaseJavascriptService
    {
        public static JavascriptServiceResult<bool> UploadFilesAndFolders(List<string> fileOrFolderList, string storageIdentifier)
        {
            return PerformAction(() =>
            {
                // Each upload progress report becomes one updatePercentage call with its
                // FinishPercentage.
                ShellHelper.UploadMultipleFilesInChunks(fileOrFolderList, storageIdentifier, uploadingResult => ReportProgress(uploadingResult.FinishPercentage), CancellationToken.None);
                return ReturnResult(true);
            });
        }

        /// <summary>
        /// Returns the path of the downloaded file in localFolder.
        /// </summary>
        public static JavascriptServiceResult<string> DownloadFile(string storageIdentifier, string localFolder)
        {
            return PerformAction(() =>
            {
                // Set by the progress callback; if no report reaches 100, it stays null and the
                // page gets null.
                string filePath = null;
                // Every chunk request ignores the file id it is given and downloads
                // storageIdentifier with the requested ranges.
                ShellHelper.DownloadFileInChunks(localFolder, (fileId, contentRanges) => FilesApiService.DownloadFileInChunks(storageIdentifier, contentRanges), downloadingResult =>
                {
                    // The report at 100 carries the finished file's path instead of progress, so
                    // the page never sees 100: reports of 40 and 80 are sent, while 100 only sets
                    // filePath.
                    if (downloadingResult.FinishPercentage == 100)
                        filePath = downloadingResult.FilePath;
                    else
                        ReportProgress(downloadingResult.FinishPercentage);
                }, CancellationToken.None);
                return ReturnResult(filePath);
            });
        }

        /// <summary>
        /// Passes both values through; the answer is the server's identifier for path.
        /// </summary>
        public static JavascriptServiceResult<string> GetStorageIdentifier(string storageIdentifier, string path)
        {
            return PerformAction(() => ReturnResult(FilesApiService.GetStorageIdentifier(storageIdentifier, path)));
        }

        public static JavascriptServiceResult<int> CreateTaskQueue(ExpandoObject jsonParameters)
        {
            return PerformAction(() => ReturnResult(TaskQueuesApiService.CreateTaskQueue(jsonParameters)));
        }

        public static JavascriptServiceResult<int> ProcessTaskQueue(int taskQueueId)
        {
            return PerformAction(() => ReturnResult(TaskQueuesApiService.ProcessTaskQueue(taskQueueId)));
        }

        /// <summary>
        /// Waits until the task queue ends; an Error status comes back as a failed result.
        /// </summary>
        public static JavascriptServiceResult<bool> MonitorTaskQueue(int taskQueueId)
        {
            return PerformAction(() =>
            {
                // GetTaskQueueProgress is passed in as the progress reader, and each value reaches
                // the page as an int.
                ShellHelper.MonitorProcess(taskQueueId, TaskQueuesApiService.GetTaskQueueProgress, progress => ReportProgress((int)progress.ProgressValue), CancellationToken.None);
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<object> GetTaskQueue(int taskQueueId)
        {
            return PerformAction(() => ReturnResult(TaskQueuesApiService.GetTaskQueue(taskQueueId)));
        }

        public static JavascriptServiceResult<LongProcessInfoDto> GetTaskQueueProgress(int taskQueueId)
        {
            return PerformAction(() => ReturnResult(TaskQueuesApiService.GetTaskQueueProgress(taskQueueId)));
        }

        public static JavascriptServiceResult<TaskQueueResult> GetTaskQueueStorage(int taskQueueId)
        {
            return PerformAction(() => ReturnResult(TaskQueuesApiService.GetTaskQueueStorage(taskQueueId)));
        }

        public static JavascriptServiceResult<bool> StopTaskQueue(int taskQueueId)
        {
            return PerformAction(() =>
            {
                // Waits for the task, so a failed request surfaces inside PerformAction and true
                // is returned only after the call completes.
                TaskQueuesApiService.StopTaskQueue(taskQueueId).GetAwaiter().GetResult();
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<bool> CleanupStorage(int taskQueueId)
        {
            return PerformAction(() =>
            {
                // Waits for the task for the same reason as StopTaskQueue.
                TaskQueuesApiService.CleanupStorage(taskQueueId).GetAwaiter().GetResult();
                return ReturnResult(true);
            });
        }

        public static JavascriptServiceResult<string> ChangeLicense()
        {
            return PerformAction(() => ReturnResult(LicenseApiService.ChangeLicense()));
        }

        public static JavascriptServiceResult<object> GetLogonUserInfo()
        {
            return PerformAction(() => ReturnResult(AuthenApiService.GetLogonUserInfo()));
        }

        private static void ReportProgress(int percentage)
        {
            // The percentage is written as an int literal, such as updatePercentage(75);, and is
            // run by whichever server ShellHelper holds as current.
            ShellHelper.CurrentHybridBridgeServer.ExecuteJavascript($"updatePercentage({percentage});");
        }
    }
}
