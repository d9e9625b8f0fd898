/*
 * Works out which database provider a BulkOperation targets by looking at the runtime type of its
 * connection. ResolveProvider2 uses the Connection2 instance when it is set; otherwise it creates
 * a connection from ConnectionFactory2. It compares that type against a fixed, ordered series of
 * known connection types, sets Provider, and stores the defining assembly on
 * ProviderAssemblyLocator, either through a dedicated property or through
 * RegisterProviderAssembly. For profiler wrappers it gets an inner connection from a helper and
 * classifies that instead. The first match returns, and when nothing matches an exception tells
 * the caller to set Provider explicitly.
 */
using System;
using System.Data.Common;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    ///  Represents a generic BulkOperation to the database. This class creates a connection to the data source, and it performs the action based the parameters of the method.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// Connection supplied directly by the caller. When it is non-null, ResolveProvider2
        /// classifies it and never consults ConnectionFactory2.
        /// </summary>
        internal System.Data.Common.DbConnection Connection2;
        /// <summary>
        /// Fallback source of a connection, read by ResolveProvider2 only while Connection2 is
        /// null. It is invoked once per resolution to get an instance whose type can be inspected.
        /// </summary>
        internal System.Func<System.Data.Common.DbConnection> ConnectionFactory2;
        #region Provider

        /// <summary>
        /// Gets or sets the custom provider.
        /// </summary>
        /// <value>
        /// The custom provider.
        /// </value>
        public CustomProvider CustomProvider { get; set; }

        /// <summary>
        /// Gets or sets the Provider.
        /// </summary>
        public ProviderType Provider
        {
            // ResolveProvider2 assigns this only when it recognizes the connection. When detection
            // fails the method throws, and whatever value was here stays as it was.
            get; set;
        }

        /// <summary>
        /// The checks run top to bottom and the first hit returns, so a type that could satisfy two
        /// tests is classified by the earlier one. If Connection2 and ConnectionFactory2 are both
        /// null, neither branch runs and the method goes straight to the exception at the end.
        /// </summary>
        private void ResolveProvider2()
        {
            // Records whether any branch recognized the connection. The final check turns a false
            // value into an exception. The Effort branches rely on this flag because they set it
            // without returning.
            bool initialize = false;
            #region DbConnection

            // The directly supplied connection wins over the factory, and the factory branch below
            // is reached only when this is null.
            if (Connection2 != null)
            {
                #region SqlServer

                // SQL Server is tested first, by type name through IsOfTypeName rather than by
                // exact full name. Its assembly goes to RegisterProviderAssembly together with
                // this operation instead of to a dedicated locator property.
                if (Connection2.GetType().IsOfTypeName("SqlConnection"))
                {
                    ProviderAssemblyLocator.RegisterProviderAssembly(this, Connection2.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    initialize = true;
                }

                // A CustomProvider is honoured only in this branch and only after the SQL Server
                // test, so it takes precedence over every name-based check that follows. For
                // example, with an Npgsql connection and CustomProvider set, Provider becomes
                // CustomProvider.Provider and NpgsqlAssembly is never recorded.
                if (!initialize)
                {
                    if (CustomProvider != null)
                    {
                        Provider = this.CustomProvider.Provider;
                        initialize = true;
                    }
                }

                // Leaves once SQL Server or a custom provider has been chosen, so none of the name
                // checks below can overwrite Provider.
                if (initialize == true) return;
                #endregion

                // From here on, each test is an exact, case-sensitive string comparison of the
                // namespace-qualified type name. A derived class such as MyApp.MyNpgsqlConnection
                // therefore fails the Npgsql.NpgsqlConnection test even though it behaves the
                // same.
                var name = Connection2.GetType().FullName;

                #region SQL Server Compact Connection

                // Each recognized type stores the assembly that defines it in its
                // ProviderAssemblyLocator property, sets Provider and returns at once. The blocks
                // that follow repeat these steps for other types.
                if (name == "System.Data.SqlServerCe.SqlCeConnection")
                {
                    ProviderAssemblyLocator.SqlServerCeAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.SqlServerCompact;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region MySQL/Oracle MySQL Data Connection / Devart MySQL Data Connection / MySQL .Net Connector

                if (name == "MySql.Data.MySqlClient.MySqlConnection")
                {
                    ProviderAssemblyLocator.MySqlDataAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySql;
                    initialize = true;

                    if (initialize) return;
                }

                // Devart MySQL is recognized by either its plain connection type or its Entity
                // connection type. The factory branch accepts only the plain one.
                if (name == "Devart.Data.MySql.MySqlConnection" || name == "Devart.Data.MySql.Entity.MySqlEntityConnection")
                {
                    ProviderAssemblyLocator.DevartDataMySqlAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySqlDevArt;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "MySqlConnector.MySqlConnection")
                {
                    ProviderAssemblyLocator.MySqlConnectorAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySqlConnector;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region SQLite/Devart SQLite Data Connection

                // System.Data.SQLite and Microsoft.Data.Sqlite are told apart by their distinct
                // full names and get separate Provider values and locator properties.
                if (name == "System.Data.SQLite.SQLiteConnection")
                {
                    ProviderAssemblyLocator.SystemDataSQLiteAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLite;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Microsoft.Data.Sqlite.SqliteConnection")
                {
                    ProviderAssemblyLocator.MicrosoftDataSQLiteAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLiteMicrosoft;
                    initialize = true;

                    if (initialize) return;
                }

                // Also accepts any type whose full name begins with the Devart.Data.SQLite.Entity.
                // prefix, so every class in that namespace counts as Devart SQLite.
                if (name == "Devart.Data.SQLite.SQLiteConnection" || name.StartsWith("Devart.Data.SQLite.Entity."))
                {
                    ProviderAssemblyLocator.DevartDataSQLiteAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLiteDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region PostgreSQL Data Connection/ Devart PostgreSQL  Data Connection

                if (name == "Npgsql.NpgsqlConnection")
                {
                    ProviderAssemblyLocator.NpgsqlAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.PostgreSql;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Devart.Data.PostgreSql.PgSqlConnection")
                {
                    ProviderAssemblyLocator.DevartDataPostgreSqlAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.PostgreSqlDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region Firebird/Oracle NET Data Connection/ Oracle.ManagedDataAccess.Client Data Connection/ Devart Oracle Data Connection

                if (name == "FirebirdSql.Data.FirebirdClient.FbConnection")
                {
                    ProviderAssemblyLocator.FirebirdClientAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.Firebird;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Oracle.DataAccess.Client.OracleConnection")
                {
                    ProviderAssemblyLocator.OracleDataAccessAssembly2 = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.Oracle;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Oracle.ManagedDataAccess.Client.OracleConnection")
                {
                    ProviderAssemblyLocator.OracleManagedDataAccessAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.OracleManaged;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Devart.Data.Oracle.OracleConnection")
                {
                    ProviderAssemblyLocator.DevartDataOracleAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.OracleDevArt;
                    initialize = true;

                    if (initialize) return;
                }

                // Any type in the Devart.Data.Oracle.Entity namespace is classified like the plain
                // Devart Oracle connection and records the same assembly property. This prefix
                // test exists only for the directly supplied connection.
                if (name.StartsWith("Devart.Data.Oracle.Entity."))
                {
                    ProviderAssemblyLocator.DevartDataOracleAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.OracleDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region Glimpse Connection

                // Glimpse wraps another connection. Its own assembly is recorded first, then the
                // connection returned by ConnectionHelper.OpenConnection is tested, and only a
                // SqlConnection there yields GlimpseSqlServer.
                if (name == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                {
                    ProviderAssemblyLocator.GlimpseAdoAssembly = Connection2.GetType().GetAssemblyCore();

                    var baseConnection = ConnectionHelper.OpenConnection(Connection2);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.GlimpseSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    // When the inner connection is not SQL Server, name still holds the wrapper's
                    // full name. None of the later tests match it, so the method ends in the
                    // exception.
                    name = Connection2.GetType().FullName;
                }
                #endregion
                #region MiniProfiler Connection

                // MiniProfiler's profiled connection is unwrapped through
                // ConnectionFactory.UnwrapWrappedConnection in the global namespace, and again
                // only a SqlConnection underneath is accepted.
                if (name == "StackExchange.Profiling.Data.ProfiledDbConnection")
                {
                    ProviderAssemblyLocator.MiniProfilerSharedAssembly = Connection2.GetType().GetAssemblyCore();

                    var baseConnection = global::ConnectionFactory.UnwrapWrappedConnection(Connection2);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.MiniProfilerSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    // With any other inner type the method falls through to the exception, since
                    // the wrapper name matches no later test.
                    name = Connection2.GetType().FullName;
                }
                #endregion
                #region HibernatingRhinos Appender

                // Unlike the exact tests above, any type whose full name starts with this prefix
                // is handled here, with the comparison made through CoreExtensions using the
                // invariant culture.
                if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "HibernatingRhinos.Profiler.Appender"))
                {
                    ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = Connection2.GetType().GetAssemblyCore();

                    // The inner connection comes from SqlConnectionHelper.OpenSqlConnection.
                    // Besides SQL Server, three Oracle connection types are recognized from its
                    // full name.
                    var baseConnection = SqlConnectionHelper.OpenSqlConnection(Connection2);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    // The inner Oracle type chooses between the three appender variants. In each
                    // of them the appender's own assembly is recorded, not the Oracle one, while
                    // Provider names the inner database.
                    var type = baseConnection.GetType().FullName;

                    if (type == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = Connection2.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracle;
                        initialize = true;

                        if (initialize) return;
                    }

                    if (type == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = Connection2.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                        initialize = true;

                        if (initialize) return;
                    }

                    if (type == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = Connection2.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                        initialize = true;

                        if (initialize) return;
                    }
                }
                #endregion
                #region Effort Connection

                // Effort is the last candidate and does not return. Setting initialize is what
                // keeps the final check from throwing.
                if (name == "Effort.Provider.EffortConnection")
                {
                    ProviderAssemblyLocator.OracleDataAccessAssembly = Connection2.GetType().GetAssemblyCore();
                    Provider = ProviderType.Effort;
                    initialize = true;
                }
                #endregion
            }
            #endregion
            #region ConnectionDelegate

            else if (ConnectionFactory2 != null)
            {
                // The factory is called here only to learn the type of what it produces. The same
                // ordered checks follow, except that no CustomProvider is consulted and there is
                // no Devart Entity prefix test for MySQL or Oracle.
                var con = ConnectionFactory2();
                #region SqlServer

                // As in the direct branch, SQL Server is matched by type name first and registered
                // through RegisterProviderAssembly.
                if (con.GetType().IsOfTypeName("SqlConnection"))
                {
                    ProviderAssemblyLocator.RegisterProviderAssembly(this, con.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion

                // Exact full-name matching from here on, as in the direct branch. Each match
                // records its assembly, sets Provider and returns.
                var name = con.GetType().FullName;

                #region SQL Server Compact Connection

                if (name == "System.Data.SqlServerCe.SqlCeConnection")
                {
                    ProviderAssemblyLocator.SqlServerCeAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.SqlServerCompact;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region MySQL/Oracle MySQL Data Connection / Devart MySQL Data Connection / MySQL .Net Connector

                if (name == "MySql.Data.MySqlClient.MySqlConnection")
                {
                    ProviderAssemblyLocator.MySqlDataAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySql;
                    initialize = true;

                    if (initialize) return;
                }

                // Only the plain Devart MySQL connection type matches here.
                if (name == "Devart.Data.MySql.MySqlConnection")
                {
                    ProviderAssemblyLocator.DevartDataMySqlAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySqlDevArt;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "MySqlConnector.MySqlConnection")
                {
                    ProviderAssemblyLocator.MySqlConnectorAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.MySqlConnector;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region SQLite/Devart SQLite Data Connection

                if (name == "System.Data.SQLite.SQLiteConnection")
                {
                    ProviderAssemblyLocator.SystemDataSQLiteAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLite;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Microsoft.Data.Sqlite.SqliteConnection")
                {
                    ProviderAssemblyLocator.MicrosoftDataSQLiteAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLiteMicrosoft;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Devart.Data.SQLite.SQLiteConnection" || name.StartsWith("Devart.Data.SQLite.Entity."))
                {
                    ProviderAssemblyLocator.DevartDataSQLiteAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.SQLiteDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region PostgreSQL Data Connection/ Devart PostgreSQL  Data Connection

                if (name == "Npgsql.NpgsqlConnection")
                {
                    ProviderAssemblyLocator.NpgsqlAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.PostgreSql;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Devart.Data.PostgreSql.PgSqlConnection")
                {
                    ProviderAssemblyLocator.DevartDataPostgreSqlAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.PostgreSqlDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion
                #region Firebird/Oracle NET Data Connection/ Oracle.ManagedDataAccess.Client Data Connection/ Devart Oracle Data Connection

                if (name == "FirebirdSql.Data.FirebirdClient.FbConnection")
                {
                    ProviderAssemblyLocator.FirebirdClientAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.Firebird;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Oracle.DataAccess.Client.OracleConnection")
                {
                    ProviderAssemblyLocator.OracleManagedDataAccessAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.Oracle;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Oracle.ManagedDataAccess.Client.OracleConnection")
                {
                    ProviderAssemblyLocator.OracleDataAccessAssembly2 = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.OracleManaged;
                    initialize = true;

                    if (initialize) return;
                }

                if (name == "Devart.Data.Oracle.OracleConnection")
                {
                    ProviderAssemblyLocator.DevartDataOracleAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.OracleDevArt;
                    initialize = true;

                    if (initialize) return;
                }
                #endregion

                #region Glimpse Connection
                // The wrapper tests in this branch form one if/else-if chain, so for a given name
                // at most one of Glimpse, MiniProfiler, HibernatingRhinos or Effort is examined.
                if (name == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                {
                    ProviderAssemblyLocator.GlimpseAdoAssembly = con.GetType().GetAssemblyCore();

                    // Classification depends on the object returned for the factory-made
                    // connection, not on the wrapper's own type.
                    var baseConnection = ConnectionHelper.OpenConnection(con);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.GlimpseSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    // name keeps the wrapper's full name, and because the later tests are else-if
                    // branches of this one, an unsupported inner type leads straight to the
                    // exception.
                    name = con.GetType().FullName;
                }
                #endregion

                #region MiniProfiler Connection
                else if (name == "StackExchange.Profiling.Data.ProfiledDbConnection")
                {
                    ProviderAssemblyLocator.MiniProfilerSharedAssembly = con.GetType().GetAssemblyCore();

                    // Unwrapped the same way as a directly supplied MiniProfiler connection, and
                    // likewise only a SqlConnection underneath is accepted.
                    var baseConnection = global::ConnectionFactory.UnwrapWrappedConnection(con);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.MiniProfilerSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    name = con.GetType().FullName;
                }
                #endregion
                #region HibernatingRhinos Appender

                else if (CoreExtensions.StartsWith_InvariantCulture_Core(name, "HibernatingRhinos.Profiler.Appender"))
                {
                    ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = con.GetType().GetAssemblyCore();

                    // The inner connection decides between SQL Server and the three Oracle
                    // variants below; any other inner type falls through to the exception.
                    var baseConnection = SqlConnectionHelper.OpenSqlConnection(con);
                    if (baseConnection.GetType().IsOfTypeName("SqlConnection"))
                    {
                        ProviderAssemblyLocator.RegisterProviderAssembly(this, baseConnection.GetType().GetAssemblyCore());
                        Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                        initialize = true;

                        if (initialize) return;
                    }

                    // Compared by exact full name, and the appender's assembly is recorded for
                    // every Oracle variant.
                    var type = baseConnection.GetType().FullName;

                    if (type == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = con.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracle;
                        initialize = true;

                        if (initialize) return;
                    }

                    if (type == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = con.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                        initialize = true;

                        if (initialize) return;
                    }

                    if (type == "Devart.Data.Oracle.OracleConnection")
                    {
                        ProviderAssemblyLocator.HibernatingRhinosAppenderAssembly = con.GetType().GetAssemblyCore();
                        Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                        initialize = true;

                        if (initialize) return;
                    }
                }
                #endregion
                #region Effort Connection
                else if (name == "Effort.Provider.EffortConnection")
                {
                    // Effort sets initialize without returning, which is enough to skip the
                    // exception.
                    ProviderAssemblyLocator.OracleDataAccessAssembly = con.GetType().GetAssemblyCore();
                    Provider = ProviderType.Effort;
                    initialize = true;
                }
                #endregion
            }
            #endregion

            // Reached when no test matched, including a recognized wrapper around an unsupported
            // inner connection, or when no connection source was set at all. Provider then keeps
            // its previous value.
            if (!initialize)
            {
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }
    }
}
#endregion
