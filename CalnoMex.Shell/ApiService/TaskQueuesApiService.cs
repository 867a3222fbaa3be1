/*
 * Authenticated wrappers for the task-queue endpoints on ShellHelper.GetServiceUrl().
 * CleanupStorage and StopTaskQueue are awaitable and go through the no-result overload. The others
 * block their caller until the retry-wrapped call finishes. Every call builds its client inside
 * the delegate, so a token refreshed after a 401 is used on the retry.
 */
using CalnoMex.Shell.Model;
using CalnoMex.Shell.RefitInternalGenerated;
using System.Dynamic;

namespace CalnoMex.Shell.ApiService
{
    public class TaskQueuesApiService : BaseApiService<ITaskQueuesApiService>
    {
        public static async System.Threading.Tasks.Task CleanupStorage(int taskQueueId)
        {
            // Awaited rather than blocked on, so the caller's thread is not held while retries
            // wait out their one-second delays.
            await CallApiService(async () =>
            {
                await CreateApiService(true, ShellHelper.GetServiceUrl()).CleanupStorageAsync(taskQueueId);
            });
        }

        public static async System.Threading.Tasks.Task StopTaskQueue(int taskQueueId)
        {
            await CallApiService(async () =>
            {
                await CreateApiService(true, ShellHelper.GetServiceUrl()).StopTaskQueueAsync(taskQueueId);
            });
        }

        /// <summary>
        /// The ExpandoObject is passed straight to the client as the request's parameters, and the
        /// integer the service returns is handed back.
        /// </summary>
        public static int CreateTaskQueue(ExpandoObject jsonParameters)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).CreateTaskQueueAsync(jsonParameters);
            }).GetAwaiter().GetResult();
        }

        public static object GetTaskQueue(int taskQueueId)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).GetTaskQueueAsync(taskQueueId);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the progress DTO for one queue; callers can poll this while the queue runs.
        /// </summary>
        public static LongProcessInfoDto GetTaskQueueProgress(int taskQueueId)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).GetTaskQueueProgressAsync(taskQueueId);
            }).GetAwaiter().GetResult();
        }

        public static TaskQueueResult GetTaskQueueStorage(int taskQueueId)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).GetTaskQueueStorageAsync(taskQueueId);
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the integer reply of the process endpoint; a 401 is retried once after a refresh
        /// like the other calls.
        /// </summary>
        public static int ProcessTaskQueue(int taskQueueId)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).ProcessTaskQueueAsync(taskQueueId);
            }).GetAwaiter().GetResult();
        }
    }
}
