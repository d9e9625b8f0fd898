namespace GarbeNia
{
    /// <summary>
    /// The database provider a bulk operation runs on. None means not detected yet; Unknown means
    /// the connection's type matched no provider.
    /// </summary>
    public enum ProviderType
    {
        None,
        Unknown,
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
