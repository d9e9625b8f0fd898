/*
 * Names database providers as integer-backed values; None is 0 and the default, and numbers follow
 * declaration order, so inserting a member shifts every later value.
 */
namespace GarbeNia
{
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
        MySqlDevArt
    }
}
