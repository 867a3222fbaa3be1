using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CalnoMex.Shell.ApiService;

namespace CalnoMex.Shell.JavascriptService
{
    /// <summary>
    /// Keeps the refresh credential that the identity server sends encrypted with
    /// EnvironmentVariables.CryptoKey (Base64 of a 16-byte IV and the AES-256-CBC cipher text, the
    /// key being the SHA-256 of the key text). While enabled, the next 401 logs on with it.
    /// Only EnableRefreshCredential is the page's; the rest is for BaseApiService.
    /// </summary>
    public class RefreshCredentialService : BaseJavascriptService
    {
        private static string encryptedRefreshCredential;

        public static bool IsEnableRefreshCredential { get; private set; }

        public static JavascriptServiceResult<bool> EnableRefreshCredential()
        {
            return PerformAction(() =>
            {
                encryptedRefreshCredential = AuthenApiService.GetRefreshCredential();
                IsEnableRefreshCredential = true;
                return ReturnResult(true);
            });
        }

        internal static JavascriptServiceResult<string> GetDescryptRefreshCredential()
        {
            return PerformAction(() =>
            {
                var data = Convert.FromBase64String(encryptedRefreshCredential);
                using (var aes = Aes.Create())
                {
                    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(EnvironmentVariables.CryptoKey));
                    aes.IV = data.AsSpan(0, 16).ToArray();
                    var plain = aes.DecryptCbc(data.AsSpan(16), aes.IV);
                    return new JavascriptServiceResult<string> { IsSuccess = true, Data = Encoding.UTF8.GetString(plain) };
                }
            });
        }

        internal static void DisableRefreshCredential()
        {
            IsEnableRefreshCredential = false;
            encryptedRefreshCredential = null;
        }
    }
}
