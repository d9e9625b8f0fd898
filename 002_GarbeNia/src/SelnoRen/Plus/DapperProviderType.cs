namespace SelnoRen.Plus;

/// <summary>
/// An enum representing the different providers supported by Dapper Plus.
/// </summary>
public enum DapperProviderType
{
    /// <summary>
    /// No database provider defined.
    /// </summary>
    None = 0,

    /// <summary>
    /// The SqlServer provider from Microsoft.
    /// </summary>
    SqlServer = 1,

    /// <summary>
    /// The SqlCe from Microsoft.
    /// </summary>
    SqlServerCompact = 2,

    /// <summary>
    /// The MySql from Oracle.
    /// </summary>
    MySql = 3,

    /// <summary>
    /// The SqlProfiled from Glimpse.
    /// </summary>
    GlimpseSqlServer = 4,

    /// <summary>
    /// The Oracle OLE DB provider from Microsoft.
    /// </summary>
    Oracle = 5,

    /// <summary>
    /// The Oracle managed provider from Oracle.
    /// </summary>
    OracleManaged = 6,

    /// <summary>
    /// The Oracle managed provider from DevArt.
    /// </summary>
    OracleDevArt = 7,

    /// <summary>
    /// The SQLite DB provider from System.Data.SQLite
    /// </summary>
    SQLite = 8,

    /// <summary>
    ///     SqlServer + NHibernate profiled
    /// </summary>
    HibernatingRhinosAppenderSqlServer,

    /// <summary>
    ///     Oracle OLE DB + NHibernate profiled
    /// </summary>
    HibernatingRhinosAppenderOracle,

    /// <summary>
    ///     Oracle Managed + NHibernate profiled
    /// </summary>
    HibernatingRhinosAppenderOracleManaged,

    /// <summary>
    ///     Oracle DevArt + NHibernate profiled
    /// </summary>
    HibernatingRhinosAppenderOracleDevArt,

    /// <summary>
    /// The PostgreSql Npgsql provider from NpgSql.
    /// </summary>
    PostgreSql,

    /// <summary>
    /// The Firebird provider.
    /// </summary>
    Firebird,
}
