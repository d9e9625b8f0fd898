/*
 * Rewrites a SQL formula so that columns qualified by the StagingTable name become the replacement
 * and DestinationTable qualifiers are dropped. Bracketed, double-quoted and bare spellings are
 * each tried as written and in lowercase. The column name is tried both with its double quotes
 * removed and as given. Any leftover StagingTable or DestinationTable text, in any letter case,
 * throws.
 */
using System;
using GarbeNia;

internal class FormulaRewriter
{
    internal static string RewriteFormula(string formula, string columnName, string replacement)
    {
        string result = formula;

        // Example: formula "StagingTable.Price * 2", column "Price", replacement "@p" gives "@p *
        // 2".
        result = result.Replace("StagingTable." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable]." + columnName.Replace("\"", ""), replacement);
        result = result.Replace("[StagingTable].[" + columnName.Replace("\"", "") + "]", replacement);
        result = result.Replace("StagingTable.[" + columnName.Replace("\"", "") + "]", replacement);

        // The lowercase forms also lowercase the column name, so "stagingtable.Price" matches none
        // of them and ends in the exception below.
        result = result.Replace("stagingtable." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable]." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("[stagingtable].[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        result = result.Replace("stagingtable.[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);

        result = result.Replace("\"StagingTable\"." + columnName.Replace("\"", ""), replacement);
        // Here the column's own quotes are kept, matching "StagingTable"."Price" when the column
        // name arrives quoted.
        result = result.Replace("\"StagingTable\"." + columnName, replacement);
        result = result.Replace("StagingTable." + columnName, replacement);

        result = result.Replace("\"stagingtable\"." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        result = result.Replace("\"stagingtable\"." + columnName.ToLowerInvariant(), replacement);
        result = result.Replace("stagingtable." + columnName.ToLowerInvariant(), replacement);

        // Only the qualifier is removed, so "DestinationTable.Price" becomes "Price"; mixed-case
        // forms such as "destinationTable." stay and cause the throw.
        result = result.Replace("[DestinationTable].", "");
        result = result.Replace("\"DestinationTable\".", "");
        result = result.Replace("DestinationTable.", "");
        result = result.Replace("[destinationtable].", "");
        result = result.Replace("\"destinationtable\".", "");
        result = result.Replace("destinationtable.", "");

        // The check ignores case and also fires when a staging column other than columnName is
        // still present.
        if (result.ToLowerInvariant().Contains("stagingtable") || result.ToLowerInvariant().Contains("destinationtable"))
        {
            throw new Exception("The current formula is invalid. Make sure to use the name `StagingTable` and `DestinationTable` (case sensitive)." + ExceptionMessage.PleaseReportTheIssue3());
        }

        return result;
    }
}
