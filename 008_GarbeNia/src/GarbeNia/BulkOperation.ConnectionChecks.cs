/*
 * Turns the requested synchronize-delete key names into column mappings, and works out which
 * ADO.NET provider the bulk operation uses by looking at the runtime type of its connection.
 * ResolveSynchronizeDeleteKeyColumns matches each key name against the mappings already in
 * Context.Procedures and registers the match in Context.Roles, creating a new mapping when nothing
 * matches. ResolveProvider inspects Connection2, or else a connection made by ConnectionFactory2,
 * records the provider's assembly on AssemblyLoader and sets Provider. For profiler wrappers it
 * first unwraps them to reach the real connection. The small predicates read shared state such as
 * IsExecuted, Connection2, ConfiguredConnectionName and Provider.
 */
using System;
using System.Linq;
using System.Data.Common;
using GarbeNia.Internal;
using System.Configuration;

namespace GarbeNia
{
    /// <summary>Represents a class that is used to execute all bulk operations.</summary>
    public partial class BulkOperation : IDisposable
    {
        /// <summary>
        /// For every name in ColumnSynchronizeDeleteKeySubsetNames, ensures a column mapping for
        /// that key sits in Context.Roles. An existing mapping in Context.Procedures is reused when
        /// it has the same schema column and member. Otherwise a new mapping is created and added
        /// to Cells, Procedures and Roles. Any failure, including a null name list (the foreach
        /// then throws), is rethrown as one Exception that carries the original as its inner
        /// exception.
        /// </summary>
        private void ResolveSynchronizeDeleteKeyColumns()
        {
            // Declared outside the loop but reassigned on every iteration, so no value carries
            // over from one key name to the next.
            Internal.InformationSchema.Column columnSchema = null;
            var isColumnFound = false;

            // The try block only records success or the exception, and the throw after it decides
            // whether to wrap and rethrow.
            var exception = default(Exception);
            var isSucceed = false;

            try
            {
                // ColumnSynchronizeDeleteKeySubsetNames
                foreach (var columnNameItem in this.ColumnSynchronizeDeleteKeySubsetNames)
                {
                    // The mapped name is used for the schema lookup, while the member lookup below
                    // still uses the unmapped name columnNameItem.
                    var columnName = columnNameItem;

                    // ColumnMappingNames is optional; a null map or a missing key leaves the name
                    // unchanged. For example, with a map { "Id" -> "ID" }, the name "Id" looks up
                    // column "ID" but resolves its member from "Id".
                    if (this.ColumnMappingNames != null)
                    {
                        if (this.ColumnMappingNames.ContainsKey(columnName))
                        {
                            columnName = this.ColumnMappingNames[columnName];
                        }
                    }

                    // Resolved before the schema lookup, so the comparison loop below can match
                    // existing mappings on their member's string form.
                    var member = this.Context.Provider.Lambda_GetMemberOrPrimaryKey(columnNameItem);

                    // Reset for each key name, so a match for an earlier key cannot suppress
                    // creating a mapping for this one.
                    isColumnFound = false;
                    // Looks the column up under the current transactional and match-case settings;
                    // the final argument is passed as false here.
                    columnSchema = GetColumn(columnName, this.Context.IsTransactional, this.MatchCase, false);

                    // Scans the mappings already registered so that a key already mapped elsewhere
                    // is reused rather than duplicated.
                    foreach (var columnMapping in this.Context.Procedures)
                    {
                        // A mapping qualifies only when it points at the same schema column object
                        // and its member renders to the same string.
                        if (columnMapping.Source == columnSchema)
                        {
                            // Priority 1: Match by Name
                            if (columnMapping.Member.ToString() == member.ToString())
                            {
                                isColumnFound = true;

                                // Contains guards against adding the same mapping twice when a key
                                // name repeats or the mapping was already a role; either way the
                                // scan stops at the first match.
                                if (this.Context.Roles.Contains(columnMapping))
                                {
                                    break;
                                }

                                this.Context.Roles.Add(columnMapping);
                                break;
                            }
                        }
                    }

                    // No mapping matched on both column and member, so a new one is built that
                    // points at the schema column with no copy direction.
                    if (!isColumnFound)
                    {
                        var columnMappingItem = new ColumnMapping2
                        {
                            Member = member,
                            Source = columnSchema,
                            ColumnMappingDirectionType = ColumnMappingDirectionType.None
                        };

                        // Every destination name field is copied straight from the schema column;
                        // the formatted name is the escaped name unchanged.
                        columnMappingItem.DestinationName = columnMappingItem.Source.Name;
                        columnMappingItem.EscapedDestinationName = columnMappingItem.Source.EscapedName;
                        columnMappingItem.FormattedDestinationName = columnMappingItem.EscapedDestinationName;
                        columnMappingItem.DestinationProviderTypeName = columnMappingItem.Source.ProviderTypeName;

                        // The new mapping goes into all three collections, so a later key with the
                        // same column and member finds it in Procedures and reuses it.
                        this.Context.Cells.Add(columnMappingItem);
                        this.Context.Procedures.Add(columnMappingItem);
                        this.Context.Roles.Add(columnMappingItem);
                    }
                }

                isSucceed = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // isSucceed becomes true only after the loop completes, so an exception from any
            // iteration ends up here wrapped with that inner exception.
            if (!isSucceed)
            {
                throw new Exception(
                    "An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.",
                    exception);
            }
        }

        /// <summary>
        /// Reports the IsExecuted flag as is.
        /// </summary>
        private bool IsSynchronizing()
        {
            return IsExecuted;
        }

        /// <summary>
        /// Always returns false, so callers branching on it never take the not-supported path.
        /// </summary>
        private bool IsNotSupported()
        {
            return false;
        }

        /// <summary>
        /// Tests Context.SchemaName, the same field LoadConnectionString fills with the configured
        /// connection string, so an empty string counts as no connection string.
        /// </summary>
        private bool HasConnectionString()
        {
            return !string.IsNullOrEmpty(Context.SchemaName);
        }

        /// <summary>
        /// Returns the DisableMemorySource flag as is.
        /// </summary>
        private bool UsesTransaction()
        {
            return DisableMemorySource;
        }

        /// <summary>
        /// True only when a connection object was assigned directly, not when only
        /// ConnectionFactory2 is set.
        /// </summary>
        private bool HasConnection()
        {
            return Connection2 != null;
        }

        /// <summary>
        /// Null and empty both count as no configured name.
        /// </summary>
        private bool HasConnectionStringName()
        {
            return !string.IsNullOrEmpty(ConfiguredConnectionName);
        }

        /// <summary>
        /// Needs an entry named ConfiguredConnectionName in the configuration file: the indexer
        /// returns null for an unknown name, and reading ProviderName then throws
        /// NullReferenceException.
        /// </summary>
        private bool HasProviderName()
        {
            return !string.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[ConfiguredConnectionName].ProviderName);
        }

        /// <summary>
        /// The enum's default value serves as "not resolved yet", so any other ProviderType counts
        /// as having a provider.
        /// </summary>
        private bool HasProvider()
        {
            return Provider != default(ProviderType);
        }

        /// <summary>
        /// Same precondition as HasProviderName: the named connection string entry must exist, or
        /// the indexer yields null and this throws.
        /// </summary>
        private void LoadConnectionString()
        {
            Context.SchemaName = ConfigurationManager.ConnectionStrings[ConfiguredConnectionName].ConnectionString;
        }

        /// <summary>
        /// Sets Provider from the concrete connection type and stores that type's assembly on
        /// AssemblyLoader for later use. Connection2 takes precedence; ConnectionFactory2 is
        /// invoked only when Connection2 is null. If neither is set, or no rule below recognises
        /// the type, it throws and asks for Provider to be set explicitly.
        /// </summary>
        private void ResolveProvider()
        {
            // Each recognised case sets this flag. Once it is set, the later checks in the same
            // branch are skipped, and the final throw is avoided.
            var isSucceed = false;

            // For example, an Npgsql.NpgsqlConnection with no CustomProvider fails the
            // SqlConnection test and skips the custom step. It then hits the
            // "Npgsql.NpgsqlConnection" case, which stores PostgreSqlAssembly and sets
            // ProviderType.PostgreSql.
            if (Connection2 != null)
            {
                // SQL Server
                if (Connection2.GetType()
                               .IsOfTypeName("SqlConnection"))
                {
                    // The SQL Server test runs first, so a SqlConnection resolves to SqlServer
                    // even when CustomProvider is also set.
                    AssemblyLoader.RegisterSqlServerAssembly(this, Connection2.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    isSucceed = true;
                }

                // SQL Server - customProvider
                if (!isSucceed)
                {
                    // A custom provider decides the provider only for connections that are not
                    // SqlConnection, and it wins over the type-name switch below.
                    if (CustomProvider != null)
                    {
                        Provider = CustomProvider.Provider;
                        isSucceed = true;
                    }
                }

                //System.Data.SqlServerCe.SqlCeConnection (SqlServerCompact)
                if (!isSucceed)
                {
                    // Matching uses the exact full type name, namespace included, so a subclass or
                    // a renamed type falls through to the prefix checks in default.
                    var typeName = Connection2.GetType().FullName;
                    switch (typeName)
                    {
                        // System.Data.SqlServerCe
                        case "System.Data.SqlServerCe.SqlCeConnection":
                            AssemblyLoader.SqlServerCompactAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.SqlServerCompact;
                            isSucceed = true;
                            break;
                        case "MySql.Data.MySqlClient.MySqlConnection":
                            AssemblyLoader.MySqlAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySql;
                            isSucceed = true;
                            break;
                        // Both the plain Devart MySQL connection and its Entity connection map to
                        // the same provider and assembly slot.
                        case "Devart.Data.MySql.MySqlConnection":
                        case "Devart.Data.MySql.Entity.MySqlEntityConnection":
                            AssemblyLoader.MySqlDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySqlDevArt;
                            isSucceed = true;
                            break;
                        case "MySqlConnector.MySqlConnection":
                            AssemblyLoader.MySqlConnectorAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySqlConnector;
                            isSucceed = true;
                            break;
                        case "System.Data.SQLite.SQLiteConnection":
                            AssemblyLoader.SQLiteAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLite;
                            isSucceed = true;
                            break;
                        case "Microsoft.Data.Sqlite.SqliteConnection":
                            AssemblyLoader.SQLiteMicrosoftAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLiteMicrosoft;
                            isSucceed = true;
                            break;
                        case "Devart.Data.SQLite.SQLiteConnection":
                            AssemblyLoader.SQLiteDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLiteDevArt;
                            isSucceed = true;
                            break;
                        case "Npgsql.NpgsqlConnection":
                            AssemblyLoader.PostgreSqlAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.PostgreSql;
                            isSucceed = true;
                            break;
                        case "Devart.Data.PostgreSql.PgSqlConnection":
                            AssemblyLoader.PostgreSqlDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.PostgreSqlDevArt;
                            isSucceed = true;
                            break;
                        case "FirebirdSql.Data.FirebirdClient.FbConnection":
                            AssemblyLoader.FirebirdAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.Firebird;
                            isSucceed = true;
                            break;
                        case "Oracle.DataAccess.Client.OracleConnection":
                            AssemblyLoader.OracleAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.Oracle;
                            isSucceed = true;
                            break;
                        case "Oracle.ManagedDataAccess.Client.OracleConnection":
                            AssemblyLoader.OracleManagedAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.OracleManaged;
                            isSucceed = true;
                            break;
                        case "Devart.Data.Oracle.OracleConnection":
                            AssemblyLoader.OracleDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                            Provider = ProviderType.OracleDevArt;
                            isSucceed = true;
                            break;
                        case "Glimpse.Ado.AlternateType.GlimpseDbConnection":
                            AssemblyLoader.GlimpseAssembly = Connection2.GetType().GetAssemblyCore();
                            // Glimpse wraps the real connection; it is unwrapped and accepted only
                            // when the inner one is a SqlConnection. Any other inner type leaves
                            // isSucceed false, and the method throws at the end.
                            var dbConnectionTemp = ConnectionResolver.ResolveConnection(Connection2);
                            if (dbConnectionTemp.GetType()
                                                .IsOfTypeName("SqlConnection"))
                            {
                                AssemblyLoader.RegisterSqlServerAssembly(this, dbConnectionTemp.GetType().GetAssemblyCore());
                                Provider = ProviderType.GlimpseSqlServer;
                                isSucceed = true;
                            }
                            break;
                        case "StackExchange.Profiling.Data.ProfiledDbConnection":
                            AssemblyLoader.MiniProfilerAssembly = Connection2.GetType().GetAssemblyCore();
                            // MiniProfiler is handled like Glimpse: the wrapper's assembly is
                            // recorded, the inner connection is unwrapped, and only a
                            // SqlConnection inside resolves a provider.
                            var dbConnection = ConnectionFactory.UnwrapWrappedConnection(Connection2);
                            if (dbConnection.GetType().IsOfTypeName("SqlConnection"))
                            {
                                AssemblyLoader.RegisterSqlServerAssembly(this, dbConnection.GetType().GetAssemblyCore());
                                Provider = ProviderType.MiniProfilerSqlServer;
                                isSucceed = true;
                            }
                            break;
                        default:
                            // No exact name matched, so prefix rules apply in order: Devart SQLite
                            // Entity types, then Devart Oracle Entity types, then the
                            // HibernatingRhinos appender namespace, and last the Effort check.
                            if (typeName.StartsWith("Devart.Data.SQLite.Entity."))
                            {
                                AssemblyLoader.SQLiteDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                                Provider = ProviderType.SQLiteDevArt;
                                isSucceed = true;
                            }
                            else if (typeName.StartsWith("Devart.Data.Oracle.Entity."))
                            {
                                AssemblyLoader.OracleDevArtAssembly = Connection2.GetType().GetAssemblyCore();
                                Provider = ProviderType.OracleDevArt;
                                isSucceed = true;
                            }
                            else if (typeName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                            {
                                // The profiler appender wraps the real connection, which is
                                // resolved here and then tested for SQL Server before the three
                                // Oracle client types.
                                AssemblyLoader.HibernatingRhinosAssembly = Connection2.GetType().GetAssemblyCore();
                                // The variable is named for Oracle but holds whatever inner
                                // connection the resolver returns, SQL Server included.
                                var dbConnectionOracle = SqlConnectionResolver.ResolveConnection(Connection2);
                                if (dbConnectionOracle.GetType()
                                                      .IsOfTypeName("SqlConnection"))
                                {
                                    AssemblyLoader.RegisterSqlServerAssembly(this, dbConnectionOracle.GetType().GetAssemblyCore());
                                    Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                                    isSucceed = true;
                                }
                                else
                                {
                                    // For the Oracle inner types only Provider is set; no Oracle
                                    // assembly is recorded on AssemblyLoader here. An unlisted
                                    // inner type leaves isSucceed false.
                                    var typeName2 = dbConnectionOracle.GetType()
                                                                      .FullName;
                                    switch (typeName2)
                                    {
                                        case "Oracle.DataAccess.Client.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                            isSucceed = true;
                                            break;
                                        case "Oracle.ManagedDataAccess.Client.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                            isSucceed = true;
                                            break;
                                        case "Devart.Data.Oracle.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                            isSucceed = true;
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                // Effort is matched by exact name inside default, after the prefix
                                // rules have all failed.
                                switch (typeName)
                                {
                                    case "Effort.Provider.EffortConnection":
                                        AssemblyLoader.EffortAssembly = Connection2.GetType().GetAssemblyCore();
                                        Provider = ProviderType.Effort;
                                        isSucceed = true;
                                        break;
                                }
                            }
                            break;
                    }
                }
            }
            else if (ConnectionFactory2 != null)
            {
                // The factory is invoked just to inspect the type of the connection it returns;
                // this instance is not stored on the operation.
                var connection = ConnectionFactory2();
                // SQL Server
                if (connection.GetType()
                               .IsOfTypeName("SqlConnection"))
                {
                    AssemblyLoader.RegisterSqlServerAssembly(this, connection.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    isSucceed = true;
                }

                // Read after the SQL Server check, so the switch below uses it only when that
                // check failed. Here no CustomProvider step sits between the two.
                var typeName = connection.GetType()
                                         .FullName;

                //System.Data.SqlServerCe.SqlCeConnection (SqlServerCompact)
                if (!isSucceed)
                {
                    // The cases here mirror the Connection2 branch, keyed on the factory
                    // connection's full type name. For example, "MySqlConnector.MySqlConnection"
                    // stores MySqlConnectorAssembly and sets ProviderType.MySqlConnector.
                    switch (typeName)
                    {
                        // System.Data.SqlServerCe
                        case "System.Data.SqlServerCe.SqlCeConnection":
                            AssemblyLoader.SqlServerCompactAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.SqlServerCompact;
                            isSucceed = true;
                            break;
                        case "MySql.Data.MySqlClient.MySqlConnection":
                            AssemblyLoader.MySqlAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySql;
                            isSucceed = true;
                            break;
                        case "Devart.Data.MySql.MySqlConnection":
                            AssemblyLoader.MySqlDevArtAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySqlDevArt;
                            isSucceed = true;
                            break;
                        case "MySqlConnector.MySqlConnection":
                            AssemblyLoader.MySqlConnectorAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.MySqlConnector;
                            isSucceed = true;
                            break;
                        case "System.Data.SQLite.SQLiteConnection":
                            AssemblyLoader.SQLiteAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLite;
                            isSucceed = true;
                            break;
                        case "Microsoft.Data.Sqlite.SqliteConnection":
                            AssemblyLoader.SQLiteMicrosoftAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLiteMicrosoft;
                            isSucceed = true;
                            break;
                        case "Devart.Data.SQLite.SQLiteConnection":
                            AssemblyLoader.SQLiteDevArtAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.SQLiteDevArt;
                            isSucceed = true;
                            break;
                        case "Npgsql.NpgsqlConnection":
                            AssemblyLoader.PostgreSqlAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.PostgreSql;
                            isSucceed = true;
                            break;
                        case "Devart.Data.PostgreSql.PgSqlConnection":
                            AssemblyLoader.PostgreSqlDevArtAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.PostgreSqlDevArt;
                            isSucceed = true;
                            break;
                        case "FirebirdSql.Data.FirebirdClient.FbConnection":
                            AssemblyLoader.FirebirdAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.Firebird;
                            isSucceed = true;
                            break;
                        case "Oracle.DataAccess.Client.OracleConnection":
                            AssemblyLoader.OracleManagedAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.Oracle;
                            isSucceed = true;
                            break;
                        case "Oracle.ManagedDataAccess.Client.OracleConnection":
                            AssemblyLoader.OracleAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.OracleManaged;
                            isSucceed = true;
                            break;
                        case "Devart.Data.Oracle.OracleConnection":
                            AssemblyLoader.OracleDevArtAssembly = connection.GetType().GetAssemblyCore();
                            Provider = ProviderType.OracleDevArt;
                            isSucceed = true;
                            break;
                        case "Glimpse.Ado.AlternateType.GlimpseDbConnection":
                            AssemblyLoader.GlimpseAssembly = connection.GetType().GetAssemblyCore();
                            var dbConnectionTemp = ConnectionResolver.ResolveConnection(connection);
                            if (dbConnectionTemp.GetType()
                                                .IsOfTypeName("SqlConnection"))
                            {
                                AssemblyLoader.RegisterSqlServerAssembly(this, dbConnectionTemp.GetType().GetAssemblyCore());
                                Provider = ProviderType.GlimpseSqlServer;
                                isSucceed = true;
                            }
                            break;
                        case "StackExchange.Profiling.Data.ProfiledDbConnection":
                            AssemblyLoader.MiniProfilerAssembly = connection.GetType().GetAssemblyCore();
                            var dbConnection = ConnectionFactory.UnwrapWrappedConnection(connection);
                            if (dbConnection.GetType()
                                            .IsOfTypeName("SqlConnection"))
                            {
                                AssemblyLoader.RegisterSqlServerAssembly(this, dbConnection.GetType().GetAssemblyCore());
                                Provider = ProviderType.MiniProfilerSqlServer;
                                isSucceed = true;
                            }
                            break;
                        default:
                            // In this branch the prefix rules are Devart SQLite Entity, then the
                            // HibernatingRhinos appender, then the exact Effort name.
                            if (typeName.StartsWith("Devart.Data.SQLite.Entity."))
                            {
                                AssemblyLoader.SQLiteDevArtAssembly = connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.SQLiteDevArt;
                                isSucceed = true;
                            }
                            else if (typeName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                            {
                                // As in the Connection2 branch, the appender is unwrapped and the
                                // inner connection must be SQL Server or one of the three Oracle
                                // client types.
                                AssemblyLoader.HibernatingRhinosAssembly = connection.GetType().GetAssemblyCore();
                                var dbConnectionOracle = SqlConnectionResolver.ResolveConnection(connection);
                                if (dbConnectionOracle.GetType()
                                                      .IsOfTypeName("SqlConnection"))
                                {
                                    AssemblyLoader.RegisterSqlServerAssembly(this, dbConnectionOracle.GetType().GetAssemblyCore());
                                    Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                                    isSucceed = true;
                                }
                                else
                                {
                                    var typeName2 = dbConnectionOracle.GetType()
                                                                      .FullName;
                                    switch (typeName2)
                                    {
                                        case "Oracle.DataAccess.Client.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                            isSucceed = true;
                                            break;
                                        case "Oracle.ManagedDataAccess.Client.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                            isSucceed = true;
                                            break;
                                        case "Devart.Data.Oracle.OracleConnection":
                                            Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                            isSucceed = true;
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                switch (typeName)
                                {
                                    case "Effort.Provider.EffortConnection":
                                        AssemblyLoader.EffortAssembly = connection.GetType().GetAssemblyCore();
                                        Provider = ProviderType.Effort;
                                        isSucceed = true;
                                        break;
                                }
                            }
                            break;
                    }
                }
            }

            // Reached with isSucceed false when both Connection2 and ConnectionFactory2 are null,
            // or when no case or prefix matched. It is also false when a wrapper held an
            // unsupported inner connection.
            if (!isSucceed)
            {
                throw new Exception(
                    "The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }
    }
}
