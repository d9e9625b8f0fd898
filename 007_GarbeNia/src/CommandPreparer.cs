using System;
using System.Data.Common;
using System.Linq;

/// <summary>Provider settings of a command that DbCommand does not expose.</summary>
internal static class CommandPreparer
{
    /// <summary>Releases the server-side prepared statement of a Npgsql command, if it has one.</summary>
    internal static void Unprepare(DbCommand command)
    {
        command.GetType().GetMethod("Unprepare", Type.EmptyTypes)?.Invoke(command, null);
    }

    /// <summary>
    /// Whether the Devart Oracle Entity Framework provider is configured not to quote names
    /// (OracleEntityProviderConfig.Instance.Workarounds.DisableQuoting). False when it is not loaded.
    /// </summary>
    internal static bool IsNameQuotingDisabled()
    {
        var configType = AppDomain.CurrentDomain.GetAssemblies()
            .Select(x => x.GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig", false))
            .FirstOrDefault(x => x != null);
        var instance = configType?.GetProperty("Instance")?.GetValue(null, null);
        var workarounds = instance?.GetType().GetProperty("Workarounds")?.GetValue(instance, null);
        return workarounds?.GetType().GetProperty("DisableQuoting")?.GetValue(workarounds, null) is bool disabled && disabled;
    }
}
