namespace GarbeNia
{
    /// <summary>
    /// Values that represent ProviderType.
    /// </summary>
    public enum ProviderType
    {
        /// <summary>
        /// None is 0, so an unset ProviderType field or a default value means no provider was
        /// chosen. Every other member relies on implicit numbering: SqlServer is 1,
        /// SqlServerCompact is 2, and so on. Inserting a member anywhere but the end shifts every
        /// later provider's value, which breaks anything that stores or compares these as integers.
        /// Several members wrap another provider through a profiler or appender, such as
        /// GlimpseSqlServer and MiniProfilerSqlServer, and each has its own value apart from the
        /// provider it wraps.
        /// </summary>
        None,
        /// <summary>
        /// System.Data.SqlClient.
        /// </summary>
        SqlServer,
        /// <summary>
        /// System.Data.SqlServerCe.
        /// </summary>
        SqlServerCompact,
        /// <summary>
        /// MySql.Data.MySqlClient.
        /// </summary>
        MySql,
        /// <summary>
        /// Glimpse profiler for SQL Server.
        /// </summary>
        GlimpseSqlServer,
        /// <summary>
        /// Oracle.DataAccess.Client.
        /// </summary>
        Oracle,
        /// <summary>
        /// Oracle.ManagedDataAccess.Client.
        /// </summary>
        OracleManaged,
        /// <summary>
        /// Devart.Data.Oracle.
        /// </summary>
        OracleDevArt,
        /// <summary>
        /// System.Data.SQLite.
        /// </summary>
        SQLite,
        /// <summary>
        /// HibernatingRhinos.Profiler.Appender.SqlServer.
        /// </summary>
        HibernatingRhinosAppenderSqlServer,
        /// <summary>
        /// HibernatingRhinos.Profiler.Appender.Oracle.
        /// </summary>
        HibernatingRhinosAppenderOracle,
        /// <summary>
        /// HibernatingRhinos.Profiler.Appender.Oracle.ManagedDataAccess.
        /// </summary>
        HibernatingRhinosAppenderOracleManaged,
        /// <summary>
        /// HibernatingRhinos profiler appender for Devart Oracle.
        /// </summary>
        HibernatingRhinosAppenderOracleDevArt,
        /// <summary>
        /// Npgsql.
        /// </summary>
        PostgreSql,
        /// <summary>
        /// FirebirdSql.Data.FirebirdClient.
        /// </summary>
        Firebird,
        /// <summary>
        /// Devart.Data.MySql.
        /// </summary>
        MySqlDevArt,
        /// <summary>
        /// Devart.Data.PostgreSql.
        /// </summary>
        PostgreSqlDevArt,
        /// <summary>
        /// Microsoft.Data.Sqlite.
        /// </summary>
        SQLiteMicrosoft,
        /// <summary>
        /// Effort.
        /// </summary>
        Effort,
        /// <summary>
        /// Microsoft.EntityFrameworkCore.InMemory.
        /// </summary>
        EFCoreInMemory,
        /// <summary>
        /// MiniProfiler for SQL Server.
        /// </summary>
        MiniProfilerSqlServer,
        /// <summary>
        /// MySQLConnector.
        /// </summary>
        MySqlConnector,
        /// <summary>
        /// Devart.Data.SQLite.
        /// </summary>
        SQLiteDevArt,
   }
}
