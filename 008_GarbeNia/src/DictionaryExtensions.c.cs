/*
 * Builds a dictionary from a sequence using a caller-supplied key selector, and throws on a
 * repeated key instead of overwriting or ignoring it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions;

internal static class DictionaryExtensions
{
    internal static Dictionary<TKey, TSource> ToDictionaryUnique< TSource, TKey >(this IEnumerable< TSource > source, Func< TSource, TKey > keySelector, string dictionaryId)
    {
        Dictionary<TKey, TSource> result = default;
        result = new Dictionary<TKey, TSource>();
        var enumerator = source.GetEnumerator();
        try
        {
            while (enumerator.MoveNext())
            {
                var item = (TSource)enumerator.Current;
                var key = (TKey)keySelector(item);
                // A repeat stops the build at once. For keys 1, 2, 1 the third item throws, with
                // the dictionary ID, key and item text in the message, and no dictionary is
                // returned.
                if (result.ContainsKey(key))
                {
                    throw new Exception("Oops! An error occurred when reading your model. A duplicate key has been found when adding value to a dictionary." + GarbeNia.ExceptionMessage.PleaseReportTheIssue4() + ";Dictionary ID=" + dictionaryId + ";Key=" + key + ";Value=" + item);
                }

                result.Add(keySelector(item), item);
            }
        }
        finally
        {
            // This runs even when the duplicate-key exception leaves the loop, so the enumerator
            // is disposed on both the normal and the failing path.
            if (enumerator != null)
            {
                enumerator.Dispose();
            }
        }

        return result;
    }
}
