/*
 * Wraps every call made for the JavaScript side so that it returns a JavascriptServiceResult
 * instead of throwing. PerformAction runs the function on the current thread.
 * PerformActionInMainThread resolves IMainThread from the Ninject kernel and hands the function to
 * it. Any caught exception becomes an error result through ReturnError. Both ReturnResult and
 * ReturnError read the shared static HasNewAccessToken flag and, when it is set, attach the
 * current access and refresh tokens from LocalDeviceService.AppVariables. Only ReturnResult clears
 * the flag, so an error result carries the tokens and the next result carries them again.
 */
using Ninject;
using CalnoMex.Shell;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Essentials;
using System;
using System.Threading.Tasks;

namespace CalnoMex.Shell.JavascriptService
{
    public class BaseJavascriptService
    {
        protected static JavascriptServiceResult<T> PerformAction<T>(Func<JavascriptServiceResult<T>> func)
        {
            try
            {
                return func();
            }
            catch (Exception ex)
            {
                return ReturnError<T>(ex);
            }
        }

        protected static async Task<JavascriptServiceResult<T>> PerformActionInMainThread<T>(Func<JavascriptServiceResult<T>> func)
        {
            try
            {
                // The try also covers resolving IMainThread, so a failure to get it from the
                // kernel ends up as an error result as well.
                return await ImplementationKernel.Kernel.Get<IMainThread>().InvokeOnMainThreadAsync(func);
            }
            catch (Exception ex)
            {
                return ReturnError<T>(ex);
            }
        }

        protected static JavascriptServiceResult<T> ReturnResult<T>(T data)
        {
            if (HasNewAccessToken)
            {
                // The flag is cleared before the tokens are read, so a successful result delivers
                // a given pair of tokens once.
                HasNewAccessToken = false;

                // Both keys go through ShellHelper.GenerateLocalKey, so the stored values can be
                // found only under the generated key, never under the bare constant.
                var accessTokenKey = ShellHelper.GenerateLocalKey(Constants.ACCESS_TOKEN);
                var refreshTokenKey = ShellHelper.GenerateLocalKey(Constants.REFRESH_TOKEN);

                return new JavascriptServiceResult<T>() {
                    IsSuccess = true, 
                    Data = data, 
                    NewAccessToken = LocalDeviceService.AppVariables[accessTokenKey].ToString(), 
                    NewRefreshToken = LocalDeviceService.AppVariables[refreshTokenKey].ToString() 
                };
            }
            else
            {
                return new JavascriptServiceResult<T>() { 
                    IsSuccess = true, 
                    Data = data
                };
            }
        }

        /// <summary>
        /// This does not clear HasNewAccessToken, unlike ReturnResult, so the pending tokens stay
        /// queued for the next result.
        /// </summary>
        protected static JavascriptServiceResult<T> ReturnError<T>(Exception ex)
        {
            if (HasNewAccessToken)
            {
                var accessTokenKey = ShellHelper.GenerateLocalKey(Constants.ACCESS_TOKEN);
                var refreshTokenKey = ShellHelper.GenerateLocalKey(Constants.REFRESH_TOKEN);

                return new JavascriptServiceResult<T>()
                {
                    IsSuccess = false,
                    ErrorMessage = ShellHelper.ExtractErrorMessage(ex),
                    ErrorCode = ShellHelper.ExtractErrorCode(ex).GetHashCode(),
                    NewAccessToken = LocalDeviceService.AppVariables[accessTokenKey].ToString(),
                    NewRefreshToken = LocalDeviceService.AppVariables[refreshTokenKey].ToString()
                };
            }
            else
            {
                return new JavascriptServiceResult<T>()
                {
                    IsSuccess = false,
                    ErrorMessage = ShellHelper.ExtractErrorMessage(ex),
                    ErrorCode = ShellHelper.ExtractErrorCode(ex).GetHashCode()
                };
            }
        }

        /// <summary>
        /// This is public and static, so every subclass shares one flag. Once it is true, the next
        /// result returned through ReturnResult or ReturnError carries the tokens.
        /// </summary>
        public static bool HasNewAccessToken = false;
    }

    public class JavascriptServiceResult<T>
    {
        public bool IsSuccess { get; set; }
        public T Data { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// NewAccessToken and NewRefreshToken stay null unless HasNewAccessToken was set when the
        /// result was built.
        /// </summary>
        public string NewAccessToken { get; set; }
        public string NewRefreshToken { get; set; }
    }

    /// <summary>
    /// Wraps a single value under Data, so a JavaScript caller can send its argument as an object
    /// with a Data member.
    /// </summary>
    public class JavascriptServiceParameter<T>
    {
        public T Data { get; set; }
    }
}
