/*
 * Looks up a reader column by name. A key starting with "(?i:)" has the prefix removed, and an
 * exact match is tried first, then a case-insensitive match; a key without the prefix uses the
 * plain indexer.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class DictionaryExtensions2
{
    public static ReaderColumn GetCaseInsensitiveValue(this Dictionary<string, ReaderColumn> @this, string key)
    {
        var keyText = key;
        ReaderColumn value;

        if (keyText.StartsWith("(?i:)"))
        {
            keyText = keyText.Substring("(?i:)".Length);

            if (!@this.TryGetValue(keyText, out value))
            {
                // Example: the key "(?i:)name" with only "Name" stored misses the exact lookup,
                // then matches exactly one key here, so that column is returned.
                var matchingKeys = @this.Keys.Where(x => x.ToLowerInvariant() == keyText.ToLowerInvariant()).ToList();

                // Any count other than one, including no match, throws.
                if (matchingKeys.Count != 1)
                    throw new Exception("More than one key match the case insensitive source: " + string.Join(",", matchingKeys));

                return @this[matchingKeys[0]];
            }
        }
        else
        {
            // An unknown key here throws from the dictionary indexer.
            value = @this[keyText];
        }

        return value;
    }
}
