namespace GarbeNia
{
    public enum ProviderType
    {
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
        MiniProfilerSqlServer,
        MySqlConnector,
        SQLiteDevArt,
    }
}
