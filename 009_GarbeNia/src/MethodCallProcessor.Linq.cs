/*
 * Deletes the numbered column aliases " AS [C1]", " AS [C2]" and so on from SQL that uses EXCEPT.
 * Only the unbroken run of aliases that occur before the first FROM and nowhere after it is
 * removed.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

internal class MethodCallProcessor
{
    internal static string StripExceptColumnAliases(bool start, string sql)
    {
        if (start && sql.Contains("EXCEPT") && sql.Contains(" AS [C1]"))
        {
            int position = sql.IndexOf("FROM");
            string before = sql.Substring(0, position);
            string after = sql.Substring(position);

            int i = 1;

            bool isFound = false;

            while (!isFound)
            {
                var value = string.Format(" AS [C{0}]", i);

                // Example: if C1 and C2 appear only before FROM, i ends at 3 and the loop below
                // removes C2 and then C1. If C1 also appears after FROM, i stays 1 and nothing is
                // removed.
                if (before.Contains(value) && !after.Contains(value))
                {
                    i++;
                }
                else
                {
                    // An alias that follows removable ones but is also used after FROM cannot be
                    // handled, so the query is rejected.
                    if (i > 1 && before.Contains(value))
                    {
                        throw new Exception("Oops! This scenario is current not supported when using the 'Except' LINQ method." + GarbeNia.ExceptionMessage.PleaseReportTheIssue29());
                    }

                    isFound = true;
                }
            }

            while (i != 1)
            {
                i--;
                sql = sql.Replace(string.Format(" AS [C{0}]", i), "");
            }
        }

        return sql;
    }
}
