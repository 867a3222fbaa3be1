/*
 * Refit client for the server's task queues. Every call carries the bearer Authorization header,
 * and each route's {taskQueueId} is filled from the parameter of that name. The calls create a
 * queue, start processing it, read its state, progress and storage result, stop it, and delete its
 * storage.
 */
using System.Dynamic;
using System.Threading.Tasks;
using CalnoMex.Shell.Model;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    [Headers("Authorization: Bearer")]
    public interface ITaskQueuesApiService
    {
        [Delete("/task-queues/{taskQueueId}/storage")]
        Task CleanupStorageAsync(int taskQueueId);

        [Post("/task-queues/{taskQueueId}/stop")]
        Task StopTaskQueueAsync(int taskQueueId);

        /// <summary>
        /// The ExpandoObject is serialized as the JSON body, so whatever fields the caller sets
        /// pass through as they are; the server answers with an int.
        /// </summary>
        [Post("/task-queues")]
        Task<int> CreateTaskQueueAsync([Body] ExpandoObject jsonParameters);

        [Get("/task-queues/{taskQueueId}")]
        Task<object> GetTaskQueueAsync(int taskQueueId);

        [Get("/task-queues/{taskQueueId}/progress")]
        Task<LongProcessInfoDto> GetTaskQueueProgressAsync(int taskQueueId);

        [Get("/task-queues/{taskQueueId}/storage")]
        Task<TaskQueueResult> GetTaskQueueStorageAsync(int taskQueueId);

        [Post("/task-queues/{taskQueueId}/process")]
        Task<int> ProcessTaskQueueAsync(int taskQueueId);
    }
}
