using System.Net.Http;
using System.Threading.Tasks;
using CalnoMex.Shell.Model;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    public interface ISettingsApiService
    {
        [Get("/settings/ping")]
        Task<HttpResponseMessage> PingAsync();

        [Get("/settings/view-version")]
        Task<ViewVersionModel> GetViewVersionAsync();

        /// <summary>
        /// The view as a zip, one range a call, named by X-File-Name, X-File-Size and
        /// X-View-Engine-Version.
        /// </summary>
        [Get("/settings/view-engine")]
        Task<HttpResponseMessage> DownloadViewEngineAsync([Header("Range")] string range);
    }
}
