using System.Threading.Tasks;
using CalnoMex.Shell.Model;
using Refit;

namespace CalnoMex.Shell.ApiService
{
    /// <summary>
    /// Identity service, relative to the identity URL.
    /// </summary>
    public interface IAuthenApiService
    {
        /// <summary>
        /// The OAuth token request (password or refresh_token grant), sent as a form.
        /// </summary>
        [Post("/connect/token")]
        Task<AuthenResponseModel> LogonAsync([Body(BodySerializationMethod.UrlEncoded)] AuthenModel data);

        /// <summary>
        /// The user's password, encrypted with EnvironmentVariables.CryptoKey.
        /// </summary>
        [Get("/connect/refresh-credential")]
        [Headers("Authorization: Bearer")]
        Task<string> GetRefreshCredentialsAsync();

        [Get("/connect/userinfo")]
        [Headers("Authorization: Bearer")]
        Task<object> GetUserInfoAsync();
    }
}
