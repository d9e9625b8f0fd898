using GarbeNia;

/// <summary>
/// The provider assemblies found on the connections the operations received. Drivers are reached
/// by reflection, so their types are looked up in these assemblies.
/// </summary>
internal static class AssemblyLoader
{
    internal static Assembly SqlClientAssembly;
    internal static Assembly SqlServerCeAssembly;
    internal static Assembly MySqlAssembly;
    internal static Assembly MySqlDevArtAssembly;
    internal static Assembly MySqlConnectorAssembly;
    internal static Assembly SQLiteAssembly;
    internal static Assembly SqliteMicrosoftAssembly;
    internal static Assembly SQLiteDevArtAssembly;
    internal static Assembly NpgsqlAssembly;
    internal static Assembly PostgreSqlDevArtAssembly;
    internal static Assembly FirebirdAssembly;
    internal static Assembly OracleAssembly;
    internal static Assembly OracleManagedAssembly;
    internal static Assembly OracleDevArtAssembly;
    internal static Assembly EffortAssembly;
    internal static Assembly GlimpseAssembly;
    internal static Assembly MiniProfilerAssembly;
    internal static Assembly HibernatingRhinosAssembly;

    /// <summary>Records the SqlClient assembly and whether it is Microsoft.Data.SqlClient.</summary>
    internal static void SetSqlClientAssembly(BulkOperation bulkOperation, Assembly assembly)
    {
        SqlClientAssembly = assembly;
        bulkOperation.context.UseMicrosoftDataSqlClient = assembly.GetName().Name == "Microsoft.Data.SqlClient";
    }
}
