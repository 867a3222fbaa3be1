using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelnoTra.Hybrid.Bridge
{
    /// <summary>
    /// What the page posts through JSObject.PostMessage, as JSON:
    /// {"ClassName":"LocalDeviceService","MethodName":"GenerateUUID","Arguments":[],"CallId":"1"}.
    /// The reply carries CallId back.
    /// </summary>
    public class JavascriptCall
    {
        public string ClassName { get; set; }
        public string MethodName { get; set; }
        [JsonConverter(typeof(ArgumentsConverter))]
        public JArray Arguments { get; set; }
        public string CallId { get; set; }

        /// <summary>
        /// Reads the arguments as the page wrote them, so a string that looks like a date stays
        /// that string.
        /// </summary>
        private class ArgumentsConverter : JsonConverter<JArray>
        {
            public override JArray ReadJson(JsonReader reader, Type objectType, JArray existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                var dateParseHandling = reader.DateParseHandling;
                reader.DateParseHandling = DateParseHandling.None;
                try
                {
                    return reader.TokenType == JsonToken.Null ? null : JArray.Load(reader);
                }
                finally
                {
                    reader.DateParseHandling = dateParseHandling;
                }
            }

            public override void WriteJson(JsonWriter writer, JArray value, JsonSerializer serializer)
            {
                value.WriteTo(writer);
            }
        }
    }
}
