/*
 * Turns a sequence into a dictionary keyed by a selector, refusing repeated keys rather than
 * letting a later item replace an earlier one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GarbeNia;
using Z.EntityFramework.Extensions;
using System.Data.Common;
using System.Xml.Serialization;
using System.Linq.Expressions;
internal static class DictionaryExtensions
{
  internal static Dictionary<T1, T0> ToUniqueDictionary<T0, T1>(this IEnumerable<T0> items, Func <T0, T1> keySelector, string dictionaryId)
  {
    var dictionary = new Dictionary<T1, T0>();
    foreach (var item in items)
    {
      var key = keySelector(item);
      // The first repeat stops the build; the message names the dictionary ID and both the key and
      // the item, printing nothing for either when it is null.
      if (dictionary.ContainsKey(key))
      {
        throw new Exception("Oops! An error occurred when reading your model. A duplicate key has been found when adding value to a dictionary." + ExceptionMessage.PleaseReportTheIssue4() + ";Dictionary ID=" + dictionaryId + ";Key=" + (key != null ? key.ToString() : default(string)) + ";Value=" + (item != null ? item.ToString() : default(string)));
      }

      dictionary.Add(keySelector(item), item);
    }

    return dictionary;
  }
}
