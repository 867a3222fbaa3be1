/*
 * Static wrappers call the authentication service at the URL from
 * ShellHelper.GetAuthenServiceUrl() and block until the result arrives. RefreshToken is the
 * exchange that BaseApiService uses to get new tokens. The other two calls send the stored access
 * token and recover from a 401 through that same exchange.
 */
using CalnoMex.Shell.Model;
using CalnoMex.Shell.RefitInternalGenerated;

namespace CalnoMex.Shell.ApiService
{
    public class AuthenApiService : BaseApiService<IAuthenApiService>
    {
        public static AuthenResponseModel RefreshToken(AuthenModel data)
        {
            // Both false flags matter: no bearer header is attached, and a 401 here is not handled
            // by another refresh, so the refresh cannot recurse into itself.
            return CallApiService(async () =>
            {
                return await CreateApiService(false, ShellHelper.GetAuthenServiceUrl()).LogonAsync(data);
            }, false).GetAwaiter().GetResult();
        }

        public static string GetRefreshCredential()
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetAuthenServiceUrl()).GetRefreshCredentialsAsync();
            }).GetAwaiter().GetResult();
        }

        public static object GetLogonUserInfo()
        {
            return CallApiService(async () =>
            {
                return await CreateApiService(true, ShellHelper.GetAuthenServiceUrl()).GetUserInfoAsync();
            }).GetAwaiter().GetResult();
        }
    }
}
