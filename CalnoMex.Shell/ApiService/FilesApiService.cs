/*
 * Wraps the file storage endpoints on ShellHelper.GetServiceUrl() with the bearer token. Downloads
 * and uploads move one content range per call. Each wrapper blocks on the retry-wrapped call, so a
 * 401 leads to one token refresh and a retry, and transient errors are retried with delays.
 */
using CalnoMex.Shell.RefitInternalGenerated;
using Refit;
using System.Net.Http;

namespace CalnoMex.Shell.ApiService
{
    public class FilesApiService : BaseApiService<IFilesApiService>
    {
        public static HttpResponseMessage DownloadFileInChunks(string storageIdentifier, string contentRanges)
        {
            // Resolves to the HttpResponseMessage overload, so a 401 returned as a response also
            // triggers the refresh; the caller owns the returned response.
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).DownloadFileInChunksAsync(storageIdentifier, contentRanges);
            }).GetAwaiter().GetResult();
        }

        public static string GetStorageIdentifier(string storageIdentifier, string path)
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).GetStorageIdentifierAsync(storageIdentifier, path);
            }).GetAwaiter().GetResult();
        }

        public static void UploadFileInChunks(string fileIdentifier, string fileName, string contentRanges, byte[] buffer, string storageIdentifier)
        {
            // Uses the no-result overload. The buffer is sent as a multipart part named by
            // fileName, together with its content range and storage identifier.
            CallApiService(async () =>
            {
                await CreateApiService(true, ShellHelper.GetServiceUrl()).UploadFileInChunksAsync(fileIdentifier, contentRanges, new ByteArrayPart(buffer, fileName), storageIdentifier);
            }).GetAwaiter().GetResult();
        }
    }
}
