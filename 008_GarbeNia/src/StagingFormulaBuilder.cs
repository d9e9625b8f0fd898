/*
 * Rewrites a formula so that references to one staging column become a given replacement. The
 * column may be written plain, bracketed, double-quoted or in lowercase. The DestinationTable
 * prefix is stripped, so destination columns are left unqualified. Any leftover "stagingtable" or
 * "destinationtable" text, in any case, makes the method throw.
 */
using System;
using GarbeNia;

#pragma warning disable 1591
internal class StagingFormulaBuilder
{

    internal static string ReplaceStagingTableNames(string originalFormula, string columnName, string replacement)
    {
        // Update any StagingTable reference in formula
        var formula = originalFormula;
        // Quotes are removed from columnName here: with columnName "\"Price\"" and replacement
        // "@v", "StagingTable.Price * 2" becomes "@v * 2".
        formula = formula.Replace("StagingTable." + columnName.Replace("\"", ""), replacement);
        formula = formula.Replace("[StagingTable]." + columnName.Replace("\"", ""), replacement);
        formula = formula.Replace("[StagingTable].[" + columnName.Replace("\"", "") + "]", replacement);
        formula = formula.Replace("StagingTable.[" + columnName.Replace("\"", "") + "]", replacement);
        formula = formula.Replace("stagingtable." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        formula = formula.Replace("[stagingtable]." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        formula = formula.Replace("[stagingtable].[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        formula = formula.Replace("stagingtable.[" + columnName.Replace("\"", "").ToLowerInvariant() + "]", replacement);
        // This form allows a soft hyphen (U+00AD) after the table name inside its quotes; the
        // plain quoted-table forms that follow use columnName as given, so a quoted column name
        // matches with its quotes.
        formula = formula.Replace("\"StagingTable\u00AD\"." + columnName.Replace("\"", ""), replacement);
        formula = formula.Replace("\"StagingTable\"." + columnName, replacement);
        formula = formula.Replace("StagingTable." + columnName, replacement);
        formula = formula.Replace("\"stagingtable\u00AD\"." + columnName.Replace("\"", "").ToLowerInvariant(), replacement);
        formula = formula.Replace("\"stagingtable\"." + columnName.ToLowerInvariant(), replacement);
        formula = formula.Replace("stagingtable." + columnName.ToLowerInvariant(), replacement);

        // Update any DestinationTable reference in formula
        formula = formula.Replace("[DestinationTable].", "");
        formula = formula.Replace("\"DestinationTable\".", "");
        formula = formula.Replace("DestinationTable.", "");
        formula = formula.Replace("[destinationtable].", "");
        formula = formula.Replace("\"destinationtable\".", "");
        formula = formula.Replace("destinationtable.", "");

        // The check ignores case, so a spelling no replacement above matches, such as
        // "Stagingtable.Price", reaches here and throws.
        if (formula.ToLowerInvariant().Contains("stagingtable") || formula.ToLowerInvariant().Contains("destinationtable"))
            throw new Exception("The current formula is invalid. Make sure to use the name `StagingTable` and `DestinationTable` (case sensitive)." + ExceptionMessage.PleaseReportTheIssue3());

        return formula;
    }

}

#pragma warning restore 1591
