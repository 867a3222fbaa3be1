/*
 * Builds Refit clients for the derived services and runs their calls through Polly retry policies.
 * CreateApiService reads the access token from LocalDeviceService.AppVariables. The unauthorized
 * policies replace that token through AuthenApiService.RefreshToken. SaveNewToken writes the new
 * tokens back to AppVariables and, when the local database is in use, persists them.
 * NotifyNewAccessToken tells the page script about them. Callers build the client inside the
 * delegate they pass to CallApiService, so each retry makes a fresh client that picks up a token
 * saved during a refresh.
 */
using BelnoTra.Hybrid.Enums;
using CalnoMex.Shell.JavascriptService;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Refit;
using Polly;
using Polly.Timeout;
using Polly.Retry;
using CalnoMex.Shell.Model;
using Ninject;

namespace CalnoMex.Shell.ApiService
{
    public class BaseApiService<T>
    {
        /// <summary>
        /// Read each time a timeout policy is built, so changing it affects later calls only; five
        /// retries mean up to six attempts.
        /// </summary>
        public static int NUMBER_OF_RETRIES = 5;

        /// <summary>
        /// An empty baseUrl falls back to ShellHelper.GetServiceUrl(). The bearer header is
        /// attached only when the caller asks for an authenticated API and a token is already
        /// stored; otherwise the plain serializer settings are used.
        /// </summary>
        public static T CreateApiService(bool isAuthencatedApi, string baseUrl = "")
        {
            var url = string.IsNullOrEmpty(baseUrl) ? ShellHelper.GetServiceUrl(): baseUrl;
            var accessTokenKey = ShellHelper.GenerateLocalKey(Constants.ACCESS_TOKEN);
            var settings = new RefitSettings()
            {
                ContentSerializer = new NewtonsoftJsonContentSerializer(),
                AuthorizationHeaderValueGetter = (request, cancellationToken) =>
                {
                    // Evaluated per request, so the token in use is whatever AppVariables holds
                    // when the request is sent, not when the client was built.
                    return new ValueTask<string>(LocalDeviceService.AppVariables[accessTokenKey].ToString());
                }
            };

            var isExistToken = LocalDeviceService.AppVariables.ContainsKey(accessTokenKey);
            if (!isAuthencatedApi || !isExistToken)
            {
                return RestService.For<T>(url, new RefitSettings(new NewtonsoftJsonContentSerializer()));
            }
            return RestService.For<T>(url, settings);
        }

        private static AsyncRetryPolicy ApplyUnauthorizedExceptionPolicy()
        {

            // Retries once on a thrown 401. Before that single retry, it refreshes synchronously
            // inside the retry callback, so the repeated call can see the new token.
            var unauthenticated = Policy
                                 .Handle<ApiException>(ex => ex.StatusCode == HttpStatusCode.Unauthorized);
            return unauthenticated.RetryAsync(1, (exception, retryCount) =>
            {
                // When a refresh credential is enabled, the password exchange runs first. The
                // refresh-token exchange then runs in either case, so it uses the refresh token
                // that the first exchange just saved.
                if (RefreshCredentialService.IsEnableRefreshCredential == true)
                {
                    GetNewTokenByRefreshCredential();
                }
                GetNewTokenByRefreshToken();
            });
        }

        private static AsyncRetryPolicy<HttpResponseMessage> ApplyUnauthorizedResponsePolicy()
        {
            // Same as the exception policy, but it also reacts to a 401 returned as an
            // HttpResponseMessage rather than thrown.
            var unauthenticated = Policy
                           .Handle<ApiException>(ex => ex.StatusCode == HttpStatusCode.Unauthorized)
                           .OrResult<HttpResponseMessage>(r => r.StatusCode == HttpStatusCode.Unauthorized);
            return unauthenticated.RetryAsync(1, (exception, retryCount) =>
            {

                if (RefreshCredentialService.IsEnableRefreshCredential == true)
                {
                    GetNewTokenByRefreshCredential();
                }
                GetNewTokenByRefreshToken();
            });
        }

        private static void GetNewTokenByRefreshToken()
        {
            var refreshTokenKey = ShellHelper.GenerateLocalKey(Constants.REFRESH_TOKEN);
            // The company id is read from a claim in the current access token, which therefore
            // must be present in AppVariables. A missing refresh token is sent as an empty string.
            var requestCompanyId = GetUserInforByClaimFromAccessToken(Constants.COMPANY_ID);

            var refreshToken = AuthenApiService.RefreshToken(new AuthenModel
            {
                RefreshToken = LocalDeviceService.AppVariables.ContainsKey(refreshTokenKey) ? LocalDeviceService.AppVariables[refreshTokenKey].ToString() : "",
                GrantType = Constants.GRAND_TYPE_REFRESH_TOKEN,
                ClientId = EnvironmentVariables.ClientID,
                RequestCompanyId = requestCompanyId
            });

            // On a null result nothing is saved or signalled, and the retry goes ahead with the
            // old token.
            if (refreshToken != null)
            {
                SaveNewToken(refreshToken);
                NotifyNewAccessToken(refreshToken.RefreshToken, refreshToken.AccessToken);
                BaseJavascriptService.HasNewAccessToken = true;
            }
        }

        private static void GetNewTokenByRefreshCredential()
        {
            var refreshCredential = RefreshCredentialService.GetDescryptRefreshCredential();
            var username = GetUserInforByClaimFromAccessToken(Constants.USERNAME);
            // Logs in again with the user name from the token's claim and the decrypted credential
            // as password. The credential is disabled after a successful exchange, so later 401s
            // use only the refresh token.
            var refreshToken = AuthenApiService.RefreshToken(new AuthenModel
            {
                Username = username,
                Password = refreshCredential.Data,
                GrantType = Constants.GRAND_TYPE_PASSWORD,
                ClientId = EnvironmentVariables.ClientID
            });

            if (refreshToken != null)
            {
                SaveNewToken(refreshToken);
                NotifyNewAccessToken(refreshToken.RefreshToken, refreshToken.AccessToken);
                RefreshCredentialService.DisableRefreshCredential();
                BaseJavascriptService.HasNewAccessToken = true;
            }
        }

        /// <summary>
        /// Decodes the JWT without validating it and returns the value of the first claim of the
        /// given type.
        /// </summary>
        private static string GetUserInforByClaimFromAccessToken(string claimType)
        {
            var accessTokenKey = ShellHelper.GenerateLocalKey(Constants.ACCESS_TOKEN);
            var accessToken = LocalDeviceService.AppVariables[accessTokenKey] as string;
            var token = new JwtSecurityTokenHandler().ReadJwtToken(accessToken);
            return token.Claims.FirstOrDefault(claim => claim.Type == claimType).Value;
        }

        /// <summary>
        /// The in-memory values are updated first, so the next request's header getter sees them
        /// even without a database. The query's parameters pair up in order: refresh key and value,
        /// then access key and value.
        /// </summary>
        private static void SaveNewToken(AuthenResponseModel authenticationResult)
        {
            var accessTokenKey = ShellHelper.GenerateLocalKey(Constants.ACCESS_TOKEN);
            var refreshTokenKey = ShellHelper.GenerateLocalKey(Constants.REFRESH_TOKEN);

            LocalDeviceService.AppVariables[refreshTokenKey] = authenticationResult.RefreshToken;
            LocalDeviceService.AppVariables[accessTokenKey] = authenticationResult.AccessToken;

            if (BelnoTra.Hybrid.ImplementationKernel.Kernel.Get<BelnoTra.Hybrid.Essentials.ILocalDatabase>().GetDatabaseVersion() > 0)
            {
                var query = new BelnoTra.Hybrid.Essentials.QueryObject
                {
                    QueryString = "REPLACE INTO LocalUserSettings(SettingKey, SettingValue) values(?, ?); \n" +
                                    "                                    REPLACE INTO LocalUserSettings(SettingKey, SettingValue) values(?, ?)",
                    QueryParams = new List<object> { refreshTokenKey, authenticationResult.RefreshToken, accessTokenKey, authenticationResult.AccessToken },
                };
                LocalDatabaseService.ExecuteNonQuery(query);
            }
        }

        private static void NotifyNewAccessToken(string refreshToken, string accessToken)
        {
            // Targets the onRefreshedToken function on appComponentReference, passing both new
            // tokens through the hybrid bridge.
            var communicationObject = new CommunicationObject
            {
                ShellName = "appComponentReference",
                FunctionName = "onRefreshedToken",
            };

            ShellHelper.CurrentHybridBridgeServer.ExecuteJavascript(communicationObject.GenerateScript(refreshToken, accessToken));
        }

        private static AsyncRetryPolicy ApplyTimeoutPolicy()
        {
            // Handles 408, 503, 502 and 404 as transient, waiting one second between up to
            // NUMBER_OF_RETRIES retries. For example, five 503s in a row cost about five seconds
            // before the sixth attempt's result or exception is returned.
            var timeout = Policy
                            .Handle<ApiException>(ex => ex.StatusCode == HttpStatusCode.RequestTimeout ||
                                                        ex.StatusCode == HttpStatusCode.ServiceUnavailable ||
                                                        ex.StatusCode == HttpStatusCode.BadGateway ||
                                                        ex.StatusCode == HttpStatusCode.NotFound);
            return timeout.RetryAsync(NUMBER_OF_RETRIES, async (exception, retryCount) =>
            {
                await Task.Delay(1000).ConfigureAwait(false);
            });
        }

        /// <summary>
        /// The unauthorized policy wraps the timeout policy, so a 401 left after the timeout
        /// retries triggers one refresh and then a complete new round of timeout retries. With
        /// handleAuthorizedError false, only the timeout retries apply.
        /// </summary>
        public static async Task<TResult> CallApiService<TResult>(Func<Task<TResult>> func, bool handleAuthorizedError = true)
        {
            if (handleAuthorizedError)
            {
                return await Policy.WrapAsync(ApplyUnauthorizedExceptionPolicy(), ApplyTimeoutPolicy()).ExecuteAsync(func).ConfigureAwait(false);
            }

            return await ApplyTimeoutPolicy().ExecuteAsync(func).ConfigureAwait(false);
        }

        /// <summary>
        /// C# picks this non-generic overload over the generic one for lambdas returning
        /// HttpResponseMessage, unless the type argument is given explicitly.
        /// </summary>
        public static async Task<HttpResponseMessage> CallApiService(Func<Task<HttpResponseMessage>> func, bool handleAuthorizedError = true)
        {
            if (handleAuthorizedError)
            {
                return await ApplyUnauthorizedResponsePolicy().WrapAsync(ApplyTimeoutPolicy()).ExecuteAsync(func).ConfigureAwait(false);
            }

            return await ApplyTimeoutPolicy().ExecuteAsync(func).ConfigureAwait(false);
        }

        /// <summary>
        /// Used for calls with no result; the 401 handling is always on here.
        /// </summary>
        public static async Task CallApiService(Func<Task> func)
        {
            await Policy.WrapAsync(ApplyUnauthorizedExceptionPolicy(), ApplyTimeoutPolicy()).ExecuteAsync(func).ConfigureAwait(false);
        }
    }
}
