/// <summary>
/// Resolves a column formula for a command that sends values as parameters:
/// "DestinationTable.[Col]" becomes the column itself and "StagingTable.[Col]" the parameter
/// holding the new value. For example "DestinationTable.[Qty] + StagingTable.[Qty]" on [Qty] with
/// @u_0 gives "[Qty] + @u_0".
/// </summary>
internal static class FormulaBuilder
{
    internal static string Format(string formula, string escapedColumnName, string parameterName)
    {
        return formula
            .Replace("StagingTable." + escapedColumnName, parameterName)
            .Replace("DestinationTable." + escapedColumnName, escapedColumnName);
    }
}
