/*
 * Refit client for the licence change call, sent with a bearer Authorization header; it returns
 * the server's text answer.
 */
using System.Threading.Tasks;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    [Headers("Authorization: Bearer")]
    public interface ILicenseApiService
    {
        [Post("/license/change")]
        Task<string> ChangeLicenseAsync();
    }
}
