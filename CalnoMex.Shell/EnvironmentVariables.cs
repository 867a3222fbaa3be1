/*
 * Compile-time settings that select and address each deployment environment: service and identity
 * endpoints per environment, client identifiers, a crypto key, and the active environment name.
 */
namespace CalnoMex.Shell
{
    public class EnvironmentVariables
    {
        //Beta 
        public const string BetaServiceUrl = "https://portal.example/api-inspect-beta";
        public const string BetaAuthenServiceUrl = "https://portal.example/identity-beta";

        public const string ClientID = "YOUR_CLIENT_ID";
        public const int ClientApplicationId = 3;

        public const string CryptoKey = "YOUR_CRYPTO_KEY";

        /// <summary>
        /// ShellHelper lowercases this to pick the "dev", "test", "beta" or "prod" endpoints, with
        /// any other value meaning dev, and it prefixes settings keys with it.
        /// </summary>
        public const string EnvironmentName = "prod";

        public const string DevServiceDomainAddress = "localhost";

        /// <summary>
        /// The dev URLs are built from DevServiceDomainAddress on each read.
        /// </summary>
        public static string DevWebPageUrl
        {
            get { return $"http://{DevServiceDomainAddress}:4200"; }
        }
        public static string DevServiceUrl
        {
            get { return $"http://{DevServiceDomainAddress}/api-inspect-local"; }
        }

        public static string DevAuthenServiceUrl
        {
            get { return $"http://{DevServiceDomainAddress}/identity-local"; }
        }

        public const string ProdServiceUrl = "https://portal.example/api-inspect";

        public const string ProdAuthenServiceUrl = "https://portal.example/identity";

        public const string TestServiceUrl = "https://portal.example/api-inspect-test";

        public const string TestAuthenServiceUrl = "https://portal.example/identity-test";
    }
}
