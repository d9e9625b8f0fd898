using System.Dynamic;
using System.Collections.Generic;

namespace System.Linq
{
    /// <summary>A to expando list bulk extensions.</summary>
    public static class ToExpandoListForBulkExtensions
    {
        /// <summary>An IEnumerable&lt;Dictionary&lt;string,T&gt;&gt; extension method that converts this to an
        /// expando list for bulk object.</summary>
        /// <typeparam name="T">Generic type parameter.</typeparam>
        /// <param name="source">Source for the.</param>
        /// <returns>The given data converted to a List&lt;ExpandoObject&gt;</returns>
        public static List<ExpandoObject> ToExpandoListForBulk<T>(this IEnumerable<Dictionary<string, T>> source)
        {
            // One ExpandoObject per dictionary, in source order.
            var list = new List<ExpandoObject>();

            foreach (var obj in source)
            {
                var eo = new ExpandoObject();
                // ExpandoObject exposes its members through IDictionary, so each key becomes a
                // dynamic member name.
                var eoColl = (IDictionary<string, object>)eo;

                foreach (var kvp in obj)
                {
                    // Keys are matched case-sensitively, so keys differing only by case become
                    // distinct members.
                    eoColl.Add(kvp.Key, kvp.Value);
                }

                list.Add(eo);
            }

            return list;
        }
    }
}
