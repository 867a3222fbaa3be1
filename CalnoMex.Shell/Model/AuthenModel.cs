/*
 * Holds credential and token-request fields that Json.NET serialises under snake_case names such
 * as grant_type, refresh_token and client_id. Most of these match the parameter names of OAuth 2.0
 * token requests.
 */
using Newtonsoft.Json;
using CalnoMex.Shell;
using CalnoMex.Shell.Model;

namespace CalnoMex.Shell.Model
{
	public class AuthenModel
    {
        [JsonProperty("username")]
        public string Username { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
        [JsonProperty("client_id")]
        public string ClientId { get; set; }
        [JsonProperty("grant_type")]
        public string GrantType { get; set; }
        [JsonProperty("request_company_id")]
        public string RequestCompanyId { get; set; }
    }
}
