using System.Collections.Generic;
using System.Dynamic;

namespace System.Linq
{
    /// <summary>Iterate over all items and build list of dynamics.</summary>
    public static class ToExpandoListForBulkExtensions
    {

        /// <summary>
        /// Iterate over all items and build list of dynamics.
        /// </summary>
        /// <param name="source">The source to act on.</param>
        /// <returns>A Dynamic List.</returns>
        public static List<ExpandoObject> ToExpandoListForBulk<T>(this IEnumerable<Dictionary<string, T>> source)
        {
            // Rows are copied into new objects, so a later change to a source dictionary does not
            // reach the result.
            var items = new List<ExpandoObject>();

            foreach (var row in source)
            {
                var obj = new ExpandoObject();
                // ExpandoObject implements IDictionary, so the fields can be added under names
                // known only at run time.
                var obj2 = (IDictionary<string, object>) obj;
                foreach (var field in row)
                {
                    // Add throws on a key that is already present, but keys from a single
                    // dictionary are always distinct.
                    obj2.Add(field.Key, field.Value);
                }
                items.Add(obj);
            }
            return items;
        }
    }
}
