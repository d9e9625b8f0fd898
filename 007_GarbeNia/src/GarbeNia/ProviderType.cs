namespace GarbeNia
{
    /// <summary>
    /// The data provider behind a bulk operation's connection. None (zero) means no provider has
    /// been resolved yet.
    /// </summary>
    public enum ProviderType
    {
        None,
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
        SQLiteDevArt
    }
}
