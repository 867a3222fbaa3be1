/*
 * Calls the settings endpoints on the default service URL without a bearer token. The type
 * argument given explicitly on Ping and DownloadViewEngine selects the generic overload, so only a
 * 401 thrown as an ApiException starts the token refresh. Each call blocks the caller.
 */
using System.Net.Http;
using CalnoMex.Shell.Model;
using CalnoMex.Shell.RefitInternalGenerated;

namespace CalnoMex.Shell.ApiService
{
    public class SettingsApiService : BaseApiService<ISettingsApiService>
    {
        public static HttpResponseMessage Ping()
        {
            return CallApiService<HttpResponseMessage>(async () =>
            {
                return await CreateApiService(false).PingAsync();
            }).GetAwaiter().GetResult();
        }

        public static ViewVersionModel GetViewVersion()
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(false).GetViewVersionAsync();
            }).GetAwaiter().GetResult();
        }

        public static HttpResponseMessage DownloadViewEngine(string contentRanges)
        {
            return CallApiService<HttpResponseMessage>(async () =>
            {
                // The caller passes the byte range, so the view engine can be fetched piece by
                // piece across several calls.
                return await CreateApiService(false).DownloadViewEngineAsync(contentRanges);
            }).GetAwaiter().GetResult();
        }
    }
}
