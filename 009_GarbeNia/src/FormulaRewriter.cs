/*
 * Rewrites a formula by replacing one staging column's references with a replacement and removing
 * destination-table prefixes. The formula is rejected if either table name remains in any casing.
 */
using System;
using GarbeNia;

class FormulaRewriter
{
    internal static string ReplaceStagingPlaceholders(string formula, string columnName, string replacement)
    {
        var result = formula;

        // Quotes are removed from the column name first, so for column "\"Price\"" and replacement
        // "@p", "StagingTable.Price + 1" becomes "@p + 1".
        result = result.Replace("StagingTable." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable]." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable].[" + columnName.Replace("\"", "") + "]", replacement);
        result = result.Replace("StagingTable.[" + columnName.Replace("\"", "") + "]", replacement);
        // These lower-case forms match only an all-lower table name with a lower-cased column; a
        // mixed spelling such as "Stagingtable.Price" is left in place and later causes the
        // exception.
        result = result.Replace("stagingtable." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable]." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable].[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("stagingtable.[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("\"StagingTable\"." + columnName.Replace("\"", ""), replacement);
        // This keeps the column's quotes, so "\"StagingTable\".\"Price\"" is matched here rather
        // than by the quote-stripped form above.
        result = result.Replace("\"StagingTable\"." + columnName, replacement);
        result = result.Replace("StagingTable." + columnName, replacement);
        result = result.Replace("\"stagingtable\"." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("\"stagingtable\"." + columnName.ToLowerInvariant(), replacement);
        result = result.Replace("stagingtable." + columnName.ToLowerInvariant(), replacement);

        // Removes only the prefix, leaving bare column names: "[DestinationTable].Qty" becomes
        // "Qty".
        result = result.Replace("[DestinationTable].", "");
        result = result.Replace("\"DestinationTable\".", "");
        result = result.Replace("DestinationTable.", "");
        result = result.Replace("[destinationtable].", "");
        result = result.Replace("\"destinationtable\".", "");
        result = result.Replace("destinationtable.", "");

        // The check ignores case, so any leftover reference throws, such as "StagingTable.Qty" in
        // a call for column "Price".
        if (!result.ToLowerInvariant().Contains("stagingtable") && !result.ToLowerInvariant().Contains("destinationtable"))
        {
            return result;
        }

        throw new Exception("The current formula is invalid. Make sure to use the name `StagingTable` and `DestinationTable` (case sensitive)." + ExceptionMessage.PleaseReportTheIssue3());
    }
}
