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
        public JArray Arguments { get; set; }
        public string CallId { get; set; }
    }
}
