/*
 * Finds provider and profiler assemblies already loaded into the current AppDomain by simple name
 * and caches each in a public static field. Every getter searches only while its field is null. A
 * miss leaves the field null, so later calls search again and can pick up an assembly loaded
 * since. Nothing here loads an assembly, so a provider not yet loaded yields null.
 */
#pragma warning disable IDE1006, RCS1018, RCS1194, IDE0041
using System;
using System.Linq;
using System.Reflection;

internal class ProviderAssemblies
{
    /// <summary>
    /// Cache slots filled by the matching getters below. Because they are public, they can also be
    /// read or preset directly, and a preset value skips the search.
    /// </summary>
    public static Assembly SQLiteAssembly;
    public static Assembly MySqlAssembly;
    public static Assembly DevartMySqlAssembly;
    public static Assembly SqlServerCeAssembly;
    public static Assembly GlimpseAssembly;
    public static Assembly ProfilerAssembly;
    public static Assembly NpgsqlAssembly;
    public static Assembly OracleDataAccessAssembly;
    public static Assembly OracleManagedAssembly;
    public static Assembly DevartOracleAssembly;
    public static Assembly FirebirdAssembly;

    public static Assembly GetFirebirdAssembly()
    {
        // SingleOrDefault throws InvalidOperationException if two loaded assemblies share the
        // name, and that exception reaches the caller.
        if (FirebirdAssembly == null)
            FirebirdAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "FirebirdSql.Data.FirebirdClient");
        return FirebirdAssembly;
    }

    public static Assembly GetOracleDataAccessAssembly()
    {
        // Unlike most getters, FirstOrDefault here takes the first match when several assemblies
        // carry this name, instead of throwing.
        if (OracleDataAccessAssembly == null)
            OracleDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(p => p.GetName().Name == "Oracle.DataAccess");
        return OracleDataAccessAssembly;
    }

    public static Assembly GetOracleManagedAssembly()
    {
        // Same first-match rule as the Oracle.DataAccess lookup.
        if (OracleManagedAssembly == null)
            OracleManagedAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(p => p.GetName().Name == "Oracle.ManagedDataAccess");
        return OracleManagedAssembly;
    }

    public static Assembly GetSqlServerCeAssembly()
    {
        if (SqlServerCeAssembly == null)
            SqlServerCeAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "System.Data.SqlServerCe");
        return SqlServerCeAssembly;
    }

    public static Assembly GetSQLiteAssembly()
    {
        if (SQLiteAssembly == null)
            SQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "System.Data.SQLite");
        return SQLiteAssembly;
    }

    public static Assembly GetMySqlAssembly()
    {
        if (MySqlAssembly == null)
            MySqlAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "MySql.Data");
        return MySqlAssembly;
    }

    public static Assembly GetDevartMySqlAssembly()
    {
        if (DevartMySqlAssembly == null)
            DevartMySqlAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "Devart.Data.MySql");
        return DevartMySqlAssembly;
    }

    public static Assembly GetNpgsqlAssembly()
    {
        // Only the simple name is compared, so any loaded version of the assembly counts.
        if (NpgsqlAssembly == null)
            NpgsqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(p => p.GetName().Name == "Npgsql");
        return NpgsqlAssembly;
    }

    /// <summary>
    /// Used by TransactionUnwrappers to reach the Glimpse transaction wrapper type; a null result
    /// there makes the unwrapper throw.
    /// </summary>
    public static Assembly GetGlimpseAssembly()
    {
        if (GlimpseAssembly == null)
            GlimpseAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "Glimpse.Ado");
        return GlimpseAssembly;
    }

    public static Assembly GetProfilerAssembly()
    {
        if (ProfilerAssembly == null)
            ProfilerAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "HibernatingRhinos.Profiler.Appender");
        return ProfilerAssembly;
    }

    public static Assembly GetDevartOracleAssembly()
    {
        if (DevartOracleAssembly == null)
            DevartOracleAssembly = AppDomain.CurrentDomain.GetAssemblies()
                .SingleOrDefault(p => p.GetName().Name == "Devart.Data.Oracle");
        return DevartOracleAssembly;
    }
}
