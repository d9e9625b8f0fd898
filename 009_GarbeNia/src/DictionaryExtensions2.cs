/*
 * Looks up a reader column by name, where a leading "(?i:)" marker switches from an exact key
 * lookup to a case-insensitive one. That mode tries the stripped key exactly first, then scans all
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class DictionaryExtensions2
{
    public static ReaderColumn GetValueIgnoringCase(this Dictionary<string, ReaderColumn> source, string name)
    {
        var key = name;
        
        bool caseInsensitive;
        if (key.StartsWith("(?i:)"))
        {
            caseInsensitive = true;
            key = key.Substring("(?i:)".Length);
        }
        else
        {
            caseInsensitive = false;
        }

        ReaderColumn value;
        if (caseInsensitive)
        {
            if (!source.TryGetValue(key, out value))
            {
                // Example: "(?i:)Name" becomes "Name"; if only "NAME" is stored, both lowercase to
                // "name", giving one match. Any count other than one throws.
                var matchs = source.Keys.Where(x => x.ToLowerInvariant() == key.ToLowerInvariant()).ToList();

                if (matchs.Count == 1)
                {
                    value = source[matchs[0]];
                }
                else
                {
                    throw new Exception("More than one key match the case insensitive source: " + string.Join(",", matchs));
                }
            }
        }
        else
        {
            value = source[key];
        }

        return value;
    }
}
