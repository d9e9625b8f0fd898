/// <summary>Checks on a planned step made while its SQL is built.</summary>
internal static class ContextChecks
{
    /// <summary>True when the step has columns to set on matched rows.</summary>
    internal static bool HasColumnsToUpdate(OperationContext context)
    {
        return context.BulkOperation.context.UpdateColumns.Count > 0;
    }
}
