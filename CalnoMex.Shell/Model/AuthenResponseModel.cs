/*
 * Maps the access_token and refresh_token fields of a JSON response onto properties through
 * Newtonsoft.Json attributes.
 */
using Newtonsoft.Json;

namespace CalnoMex.Shell.Model
{
    public class AuthenResponseModel
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
