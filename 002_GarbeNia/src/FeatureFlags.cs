/// <summary>Process-wide switches and the provider calls they guard.</summary>
internal static class FeatureFlags
{
    /// <summary>When set, column names are written without quotation marks.</summary>
    internal static bool IsQuotationColumnDisabled;

    internal static bool QuotationColumnDisable() => IsQuotationColumnDisabled;

    /// <summary>Releases the server-side prepared statement of an Npgsql command.</summary>
    internal static void ExecuteUnprepare(DbCommand command)
    {
        command.GetType().GetMethod("Unprepare", Type.EmptyTypes)?.Invoke(command, null);
    }
}
