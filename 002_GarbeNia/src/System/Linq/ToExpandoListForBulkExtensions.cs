using System.Collections.Generic;
using System.Dynamic;

namespace System.Linq
{
    /// <summary>A to expando list for bulk extensions.</summary>
    public static class ToExpandoListForBulkExtensions
    {
        /// <summary>An IEnumerable&lt;Dictionary&lt;string,T&gt;&gt; extension method that converts the @this to an expando list for bulk.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="source">The source to act on.</param>
        /// <returns>A List&lt;ExpandoObject&gt;</returns>
        public static List<ExpandoObject> ToExpandoListForBulk<T>(this IEnumerable<Dictionary<string, T>> source)
        {
            // Turns each dictionary into an ExpandoObject so bulk operations can read its keys as
            // dynamic members.
            var result = new List<ExpandoObject>();

            foreach (Dictionary<string, T> item in source)
            {
                var newItem = new ExpandoObject();
                IDictionary<string, object> newItemDictionary = newItem;

                foreach (var keyValuePair in item)
                {
                    // Values are boxed into object; key order follows the dictionary's
                    // enumeration.
                    newItemDictionary.Add(keyValuePair.Key, keyValuePair.Value);
                }

                // One expando per dictionary, in source order; an empty dictionary gives an
                // expando with no members.
                result.Add(newItem);
            }

            return result;
        }
    }
}
