using System;
using System.Diagnostics;

/// <summary>Warnings an internal bulk action reports about the options it was given.</summary>
internal class InternalBulkAction
{
    private bool showWarningForLegacyIncludeGraph = true;

    internal void SetShowWarningForLegacyIncludeGraph(bool show)
    {
        showWarningForLegacyIncludeGraph = show;
    }

    /// <summary>Writes the warning to the trace listeners, unless warnings are off; throws instead when asked.</summary>
    internal void WarningForLegacyIncludeGraph(Type entityType, string message, bool throwException)
    {
        if (throwException)
        {
            throw new Exception(message);
        }

        if (showWarningForLegacyIncludeGraph)
        {
            Trace.TraceWarning(entityType.Name + ": " + message);
        }
    }
}
