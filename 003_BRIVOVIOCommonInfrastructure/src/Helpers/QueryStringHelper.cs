using System;
using System.Linq;

namespace BRIVOVIO.Common.Helpers
{
    public static class QueryStringHelper
    {
        /// <summary>
        /// The query string of t's public properties that have a value, starting with "?", e.g.
        /// new { id = 1, name = "a b" } gives "?id=1&amp;name=a%20b"; nothing to send gives "".
        /// </summary>
        public static string FormatFirstParam<T>(this T t)
        {
            if (t == null) return "";
            var pairs = t.GetType().GetProperties()
                .Select(p => new { p.Name, Value = p.GetValue(t) })
                .Where(p => p.Value != null)
                .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value.ToString()))
                .ToList();
            return pairs.Count == 0 ? "" : "?" + string.Join("&", pairs);
        }
    }
}
