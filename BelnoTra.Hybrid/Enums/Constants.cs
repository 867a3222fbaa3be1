/*
 * Shared names for local storage paths, token storage keys, access-token claims and OAuth grant
 * types.
 */
namespace BelnoTra.Hybrid.Enums
{
    public static class Constants
    {
        /// <summary>
        /// Plain static fields set at run time; they are null until assigned.
        /// </summary>
        public static string LOCAL_DATA_PATH;
        public static string TEMP_LOCAL_DATA_PATH;
        public static string WORKING_LOCAL_DATA_PATH;
        public static string LOCAL_DATABASE_NAME;

        public const string ACCESS_TOKEN = "AccessToken";
        public const string REFRESH_TOKEN = "RefreshToken";

        /// <summary>
        /// Claim names in the access token.
        /// </summary>
        public const string COMPANY_ID = "company_id";
        public const string USERNAME = "username";

        /// <summary>
        /// Values of the OAuth grant_type parameter in the token request.
        /// </summary>
        public const string GRAND_TYPE_REFRESH_TOKEN = "refresh_token";
        public const string GRAND_TYPE_PASSWORD = "password";
    }
}
