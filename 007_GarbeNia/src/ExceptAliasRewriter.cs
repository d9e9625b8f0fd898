/*
 * Strips generated column aliases of the form " AS [Cn]" from SQL text that contains EXCEPT,
 * starting from C1 and stopping at the first number that does not qualify. An alias counts only if
 * it appears before the first "FROM" and not after it. If a later alias also shows up after FROM,
 * the method throws instead of rewriting.
 */
#nullable disable

using System;
using GarbeNia;

    /// <summary>
    /// Removes generated column aliases from queries that use the 'Except' LINQ method.
    /// </summary>
    internal class ExceptAliasRewriter
    {
        internal static string RemoveColumnAliases(bool isEnabled, string sql)
        {
            // When disabled, or when there is no EXCEPT or no " AS [C1]", the input string is
            // returned unchanged.
            if (isEnabled && sql.Contains("EXCEPT") && sql.Contains(" AS [C1]"))
            {
                // The split point is the first occurrence of "FROM", so the select part is
                // everything before it and the from part is the rest.
                int fromIndex = sql.IndexOf("FROM");
                bool searching = true;
                int aliasIndex = 1;
                string selectPart = sql.Substring(0, fromIndex);
                string fromPart = sql.Substring(fromIndex);

                while (searching)
                {
                    string alias = $" AS [C{aliasIndex}]";

                    // Example: the select part holds C1 and C2, and the from part holds neither;
                    // aliasIndex climbs to 3, where " AS [C3]" is absent, so the search stops.
                    if (selectPart.Contains(alias) && !fromPart.Contains(alias))
                    {
                        aliasIndex++;
                        continue;
                    }

                    // An alias with a number above 1 that occurs in both parts is rejected. If C1
                    // itself also occurs after FROM, the loop simply stops and nothing is removed.
                    if (aliasIndex > 1 && selectPart.Contains(alias))
                    {
                        throw new Exception("Oops! This scenario is current not supported when using the 'Except' LINQ method." + ExceptionMessage.PleaseReportTheIssue29());
                    }

                    searching = false;
                }

                // This counts down from the last matched number, so in the C1 and C2 example it
                // removes C2 and then C1 from the whole string.
                while (aliasIndex != 1)
                {
                    aliasIndex--;
                    sql = sql.Replace($" AS [C{aliasIndex}]", "");
                }
            }

            return sql;
        }
    }
