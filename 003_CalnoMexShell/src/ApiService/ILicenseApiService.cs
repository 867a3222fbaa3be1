using System.Threading.Tasks;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    public interface ILicenseApiService
    {
        [Post("/license/change")]
        Task<string> ChangeLicenseAsync();
    }
}
