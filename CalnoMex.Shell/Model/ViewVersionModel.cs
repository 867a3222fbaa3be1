/*
 * Reads the view version and the minimum shell version, both as strings, from JSON keys of the
 * same names.
 */
using Newtonsoft.Json;

namespace CalnoMex.Shell.Model
{
    public class ViewVersionModel
    {
        [JsonProperty("ViewVersion")]
        public string ViewVersion { get; set; }

        [JsonProperty("MinimumShellVersion")]
        public string MinimumShellVersion { get; set; }
    }
}
