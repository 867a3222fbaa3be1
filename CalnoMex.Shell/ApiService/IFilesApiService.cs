using System.Net.Http;
using System.Threading.Tasks;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    /// <summary>
    /// Files kept by the server under storage identifiers ("storage id/relative path").
    /// </summary>
    [Headers("Authorization: Bearer")]
    public interface IFilesApiService
    {
        [Get("/files/download")]
        Task<HttpResponseMessage> DownloadFileInChunksAsync([AliasAs("storageIdentifier")] string filePath, [Header("Range")] string contentRange);

        /// <summary>
        /// An empty storage identifier makes a new storage; the answer names path inside it.
        /// </summary>
        [Get("/files/storage-identifier")]
        Task<string> GetStorageIdentifierAsync([AliasAs("storageIdentifier")] string storagedentifier, string path);

        [Multipart]
        [Post("/files/upload")]
        Task UploadFileInChunksAsync([Header("X-File-Identifier")] string fileIdentifier, [Header("Content-Range")] string contentRange, [AliasAs("file")] ByteArrayPart stream, [Query][AliasAs("storageIdentifier")] string storagedentifier);
    }
}
