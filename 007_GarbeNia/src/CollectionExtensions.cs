/// <summary>
/// Builds a dictionary from a sequence with a key selector, and throws a descriptive exception
/// naming the given dictionary ID, the key and the item as soon as a key repeats.
/// </summary>
internal static class CollectionExtensions
{
	internal static global::System.Collections.Generic.Dictionary<T1, T0> ToDictionaryUnique<T0, T1>(this global::System.Collections.Generic.IEnumerable<T0> source, global::System.Func<T0, T1> keySelector, string dictionaryId)
	{
		global::System.Collections.Generic.Dictionary<T1, T0> dictionary = new global::System.Collections.Generic.Dictionary<T1, T0>();
		global::System.Collections.Generic.IEnumerator<T0> enumerator = source.GetEnumerator();
		try
		{
			while (enumerator.MoveNext() ? true : false)
			{
				T0 item = enumerator.Current;
				T1 key = keySelector.Invoke(item);
				// The double negation reduces to ContainsKey, so this throws on the second
				// occurrence of a key, after the earlier items have already been added.
				if (!(dictionary.ContainsKey(key) ? false : true))
				{
					string message = "Oops! An error occurred when reading your model. A duplicate key has been found when adding value to a dictionary." + global::GarbeNia.ExceptionMessage.PleaseReportTheIssue4() + ";Dictionary ID=" + dictionaryId;
					string keyLabel = ";Key=";
					T1 keyValue = key;
					string messageWithKey = message + keyLabel + ((keyValue == null ? false : true) ? keyValue.ToString() : null);
					string valueLabel = ";Value=";
					T0 itemValue = item;
					throw new global::System.Exception(messageWithKey + valueLabel + ((itemValue == null ? false : true) ? itemValue.ToString() : null));
				}
				// The selector runs again here, so it is invoked twice for each item.
				dictionary.Add(keySelector.Invoke(item), item);
			}
		}
		finally
		{
			// Disposal sits in finally, so the enumerator is released even when a duplicate key
			// throws.
			if (enumerator != null)
			{
				enumerator.Dispose();
			}
		}
		return dictionary;
	}
}
