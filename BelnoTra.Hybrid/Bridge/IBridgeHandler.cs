using Newtonsoft.Json.Linq;

namespace BelnoTra.Hybrid.Bridge
{
    /// <summary>
    /// One class the page can call: Name is the class name the page uses.
    /// </summary>
    public interface IBridgeHandler
    {
        string Name { get; }

        /// <summary>
        /// The public method names the page gets a function for.
        /// </summary>
        string[] MethodNames { get; }

        /// <summary>
        /// Runs the named method with the JSON arguments, by position, and returns its result.
        /// </summary>
        object Invoke(string methodName, JArray arguments);
    }
}
