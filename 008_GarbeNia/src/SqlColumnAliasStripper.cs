using System;

#region SqlColumnAliasStripper
/// <summary>Removes redundant column aliases from SQL generated for an 'Except' query.</summary>
internal class SqlColumnAliasStripper
{
    /// <summary>Strips the column aliases that only appear in the select part of the SQL.</summary>
    ///
    /// <param name="enabled">true to strip the aliases.</param>
    /// <param name="sql">    The SQL.</param>
    ///
    /// <returns>The SQL without the redundant column aliases.</returns>
    internal static string StripColumnAliases(bool enabled, string sql)
    {
        // The method only rewrites SQL that both contains EXCEPT and has a C1 alias. The checks
        // are case-sensitive, and any other input is returned unchanged.
        if (enabled && sql.Contains("EXCEPT") && sql.Contains(" AS [C1]"))
        {
            // Only the first FROM splits the select part from the rest.
            var fromIndex = sql.IndexOf("FROM");
            var searching = true;
            var aliasIndex = 1;
            var selectPart = sql.Substring(0, fromIndex);
            var fromPart = sql.Substring(fromIndex);

            while (searching)
            {
                var alias = string.Format(" AS [C{0}]", aliasIndex);

                // The loop walks C1, C2 and onward while each alias appears only before FROM. For
                // example, if C1 and C2 occur only in the select part and C3 is absent, the loop
                // stops with aliasIndex equal to 3.
                if (selectPart.Contains(alias) && !fromPart.Contains(alias))
                {
                    aliasIndex++;
                    continue;
                }

                // Once some aliases have been skipped, an alias that also appears after FROM
                // cannot be stripped consistently, so the method throws. If C1 itself appears
                // after FROM, the loop stops at 1 and nothing is removed.
                if (aliasIndex > 1 && selectPart.Contains(alias))
                {
                    throw new Exception("Oops! This scenario is current not supported when using the 'Except' LINQ method." + GarbeNia.ExceptionMessage.PleaseReportTheIssue29());
                }

                searching = false;
            }

            // This removes aliases from C(aliasIndex minus 1) down to C1. The replacement is safe
            // to run over the whole string because the loop above confirmed these aliases do not
            // appear after FROM.
            while (aliasIndex != 1)
            {
                aliasIndex--;
                sql = sql.Replace(string.Format(" AS [C{0}]", aliasIndex), "");
            }
        }

        return sql;
    }
}
#endregion
