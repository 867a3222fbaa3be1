/*
 * Holds a query string alongside its list of parameter values.
 */
using System.Collections.Generic;

namespace BelnoTra.Hybrid.Essentials
{
    public class QueryObject
    {
        public string QueryString { get; set; }

        public List<object> QueryParams { get; set; }
    }
}
