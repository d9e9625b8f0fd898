using System.Data.Common;
using System.Reflection;

/// <summary>Provider switches applied to commands, read by name so no driver is referenced.</summary>
internal static class FeatureFlags
{
    /// <summary>Leaves qualified Oracle names as they are instead of quoting each part.</summary>
    public static bool DisableDelimiter { get; set; }

    public static bool IsDelimiterDisabled()
    {
        return DisableDelimiter;
    }

    /// <summary>Npgsql: releases the server-side prepared statement so the command runs unprepared.</summary>
    public static void Unprepare(DbCommand command)
    {
        command.GetType().GetMethod("Unprepare", BindingFlags.Instance | BindingFlags.Public, null, System.Type.EmptyTypes, null)?.Invoke(command, null);
    }

    /// <summary>dotConnect for PostgreSQL: runs the command without preparing it first.</summary>
    public static void PerformPreExecuteActions(DbCommand command)
    {
        var property = command.GetType().GetProperty("UnpreparedExecute", BindingFlags.Instance | BindingFlags.Public);
        if (property != null && property.CanWrite)
        {
            property.SetValue(command, true);
        }
    }
}
