namespace GarbeNia
{
    /// <summary>
    /// The database provider a bulk operation runs on, told from the connection's type.
    /// </summary>
    public enum ProviderType
    {
        Default,
        SqlServer,
        SqlServerCompact,
        MySql,
        GlimpseSqlServer,
        Oracle,
        OracleManaged,
        OracleDevArt,
        SQLite,
        HibernatingRhinosAppenderSqlServer,
        HibernatingRhinosAppenderOracle,
        HibernatingRhinosAppenderOracleManaged,
        HibernatingRhinosAppenderOracleDevArt,
        PostgreSql,
        Firebird,
        MySqlDevArt,
        PostgreSqlDevArt,
        SQLiteMicrosoft,
        Effort,
        EFCoreInMemory,
        MiniProfilerSqlServer,
        MySqlConnector,
        SQLiteDevArt,
    }
}
