/*
 * Blocking, authenticated call to the license endpoint on the general service URL.
 */
using CalnoMex.Shell.RefitInternalGenerated;

namespace CalnoMex.Shell.ApiService
{
    public class LicenseApiService : BaseApiService<ILicenseApiService>
    {
        public static string ChangeLicense()
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetServiceUrl()).ChangeLicenseAsync();
            }).GetAwaiter().GetResult();
        }
    }
}
