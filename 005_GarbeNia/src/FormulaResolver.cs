/*
 * Rewrites a formula so that references to one mapped column through the StagingTable alias become
 * a replacement text, and DestinationTable prefixes disappear. It applies a fixed series of
 * ordinal, case-sensitive string replacements covering bare, bracketed, double-quoted and
 * lowercase spellings. Afterwards, any remaining mention of either alias in any letter case is
 * rejected.
 */
using System;

internal class FormulaResolver
{
    /// <summary>
    /// Replaces the staging table column references of a formula and removes the destination table prefixes.
    /// </summary>
    /// <param name="formula">The string formula.</param>
    /// <param name="columnName">The name of the mapped column.</param>
    /// <param name="replacement">The text that replaces the staging table column reference.</param>
    /// <returns>The resolved formula.</returns>
    internal static string ResolveFormula(string formula, string columnName, string replacement)
    {
        var result = formula;

        // Double quotes are stripped from the column name first. For example, formula
        // "StagingTable.Price * 2" with column "Price" and replacement "@p" becomes "@p * 2".
        result = result.Replace("StagingTable." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable]." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable].[" + columnName.Replace("\"", "") + "]", replacement);
        result = result.Replace("StagingTable.[" + columnName.Replace("\"", "") + "]", replacement);
        // Only these fully lowercase forms are handled, so a mixed-case alias such as
        // "Stagingtable" is left in place and fails the final check.
        result = result.Replace("stagingtable." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable]." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable].[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("stagingtable.[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("\"StagingTable\"." + columnName.Replace("\"", ""), replacement);
        // These keep the column name's own quotes, so a quoted name like "\"Price\"" still
        // matches.
        result = result.Replace("\"StagingTable\"." + columnName, replacement);
        result = result.Replace("StagingTable." + columnName, replacement);
        result = result.Replace("\"stagingtable\"." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("\"stagingtable\"." + columnName.ToLowerInvariant(), replacement);
        result = result.Replace("stagingtable." + columnName.ToLowerInvariant(), replacement);

        // Removing the prefix leaves the bare column, so "DestinationTable.Qty + 1" becomes "Qty +
        // 1".
        result = result.Replace("[DestinationTable].", "");
        result = result.Replace("\"DestinationTable\".", "");
        result = result.Replace("DestinationTable.", "");
        result = result.Replace("[destinationtable].", "");
        result = result.Replace("\"destinationtable\".", "");
        result = result.Replace("destinationtable.", "");

        // Any reference left behind also throws, including a staging reference to a different
        // column such as "StagingTable.Qty" when the column is "Price".
        if (result.ToLowerInvariant().Contains("stagingtable") ||
            result.ToLowerInvariant().Contains("destinationtable"))
        {
            throw new Exception("The current formula is invalid. Make sure to use the name `StagingTable` and `DestinationTable` (case sensitive)." + GarbeNia.ExceptionMessage.PleaseReportTheIssue3());
        }

        return result;
    }
}
