/*
 * Turns a sequence of string-keyed dictionaries into a list of ExpandoObjects, one per dictionary,
 * whose members carry the same keys and values.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace System.Linq
{
    public static class ToExpandoListForBulkExtensions
    {
        /// <summary>
        /// Convert a list into a list of expando object to prepare bulk operation
        /// </summary>
        public static List<ExpandoObject> ToExpandoListForBulk<T>(this IEnumerable<Dictionary<string, T>> source)
        {
            // An empty source yields an empty list.
            List<ExpandoObject> result = new List<ExpandoObject>();

            foreach (var item in source)
            {
                ExpandoObject record = new ExpandoObject();
                // The cast lets members be added under key names known only at run time.
                // Value-type values of T are boxed to object here.
                var recordAsDictionary = (IDictionary<string, object>)record;

                foreach (var pair in item)
                {
                    recordAsDictionary.Add(pair.Key, pair.Value);
                }

                result.Add(record);
            }

            return result;
        }
    }
}
