/*
 * Maps the configured synchronize-delete key names onto destination columns and data-reader
 * mappings, and works out which database provider the operation talks to.
 * ResolveColumnSynchronizeKeys reads ColumnSynchronizeDeleteKeySubsetNames,
 * DestinationToSourceColumnsMapping and the shared context, and adds entries to
 * context.PrimaryKeyColumns, context.ColumnMappings and sometimes
 * context.DataReaderColumnMappings, so those collections must already be filled from the
 * destination schema before it runs. ResolveProvider inspects the runtime type of Connection, or
 * of a connection made by ConnectionFactory, then sets Provider and records the driver assembly in
 * AssemblyLoader. The small predicates report configuration state such as a set connection,
 * connection name, provider or connection string, and LoadConnectionString copies the configured
 * string into the context.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Configuration;
using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// Provides a class for performing BulkOperation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Methods - Internal
        /// <summary>
        /// Adds each name in ColumnSynchronizeDeleteKeySubsetNames to context.PrimaryKeyColumns. A
        /// name that already has a mapping to the same destination column is reused. Otherwise a
        /// new mapping is created and added. Any failure is rethrown as one wrapping exception with
        /// the original as its inner exception.
        /// </summary>
        private void ResolveColumnSynchronizeKeys()
        {
            // Both locals are reassigned on every pass of the loop below, and columnIsFound is
            // reset to false before each search, so no result carries over from one key name to
            // the next.
            Column column;
            bool columnIsFound;

            // Any exception in the loop is caught and stored rather than allowed to escape, so
            // callers always see one wrapping exception with the real cause as its inner
            // exception.
            bool success = false;
            Exception innerException = null;

            try
            {
                // An empty subset adds nothing, and success is still set. Duplicate names in the
                // subset leave one entry each, because a mapping already in PrimaryKeyColumns is
                // skipped.
                foreach (string columnName in ColumnSynchronizeDeleteKeySubsetNames)
                {
                    // Use the mapped column name when a mapping exists
                    string sourceColumnName = columnName;
                    // The lookup goes through the mapping only to find the source column name. The
                    // accessor used for matching below is still resolved from the unmapped
                    // destination name.
                    if (DestinationToSourceColumnsMapping is not null
                        && DestinationToSourceColumnsMapping.ContainsKey(sourceColumnName))
                    {
                        // Worked example: with a mapping entry "Id" to "CustomerId", the key name
                        // "Id" makes FindColumn search the destination for "CustomerId", while the
                        // accessor on the next line is still built from "Id". Without a mapping
                        // entry, both use the same name.
                        sourceColumnName = DestinationToSourceColumnsMapping[sourceColumnName];
                    }

                    // The accessor is built from the unmapped key name, and its ToString text is
                    // what later identifies an existing mapping, so the match below depends on the
                    // name as the caller wrote it.
                    Accessor name = context.Source.CreateAccessor(columnName);

                    // Try to find the destination column
                    column = FindColumn(sourceColumnName, context.DestinationCaseSensitive, AllowIgnoreCaseFallback, false);

                    // Check if the column is found on destination
                    columnIsFound = false;
                    // Only DataReaderColumnMappings is searched, not ColumnMappings. A mapping
                    // counts as a match only when it points at the same destination column and its
                    // accessor has the same text. The first match ends the search, whether or not
                    // it was already a key.
                    foreach (ColumnMapping2 item in context.DataReaderColumnMappings)
                    {
                        // The destination column is compared with ==, so a match needs the very
                        // object FindColumn returned (or whatever equality the Column type
                        // defines), not just a column with an equal name.
                        if (item.DestinationColumn == column)
                        {
                            // Accessors are compared by their ToString text, so two separate
                            // accessor objects built from the same name still match.
                            if (item.Accessor.ToString() == name.ToString())
                            {
                                columnIsFound = true;

                                // Contains keeps PrimaryKeyColumns free of repeats when the same
                                // key name is listed twice or the mapping was added as a key
                                // earlier.
                                if (context.PrimaryKeyColumns.Contains(item))
                                {
                                    break;
                                }

                                // The existing mapping is reused, so its direction, name and
                                // ordinal stay as they were set when the mappings were built.
                                context.PrimaryKeyColumns.Add(item);
                                break;
                            }
                        }
                    }

                    // Reached when no data-reader mapping matches both the column and the accessor
                    // text. The key column then gets a new mapping of its own so it can still be
                    // used as a key.
                    if (!columnIsFound)
                    {
                        // Direction None marks the new mapping as taking part in neither direction
                        // of value transfer, so it serves only as a key.
                        ColumnMapping2 newColumnMapping = new ColumnMapping2
                        {
                            Accessor = name,
                            DestinationColumn = column,
                            Direction = ColumnMappingDirectionType.None,
                        };

                        // The escaped name is what appears in generated SQL, and the raw name is
                        // used to read the data reader.
                        newColumnMapping.DestinationName = newColumnMapping.DestinationColumn.EscapedName;
                        newColumnMapping.Name = newColumnMapping.DestinationColumn.Name;
                        // The ordinal is taken from the destination column, not from the source
                        // reader. It records the column's position in the destination table.
                        newColumnMapping.Ordinal = newColumnMapping.DestinationColumn.Ordinal;

                        // The new mapping always joins ColumnMappings, but it joins
                        // DataReaderColumnMappings only when AutoMapColumns is false. So when
                        // AutoMapColumns is true, the search above cannot see it, and a repeat of
                        // the same key name creates a second mapping.
                        context.ColumnMappings.Add(newColumnMapping);
                        if (!AutoMapColumns)
                        {
                            context.DataReaderColumnMappings.Add(newColumnMapping);
                        }

                        // Every key name that reaches this point ends in PrimaryKeyColumns, either
                        // through the reused mapping above or through this new one.
                        context.PrimaryKeyColumns.Add(newColumnMapping);
                    }
                }

                // This is set only after every name has been handled. If a later name fails, the
                // mappings already added for earlier names remain in the context collections when
                // the exception is thrown.
                success = true;
            }
            catch (Exception ex)
            {
                // The catch covers failures from FindColumn, from CreateAccessor and from the
                // mapping dictionary alike. All of them end up as the inner exception.
                innerException = ex;
            }

            // The wrapper is a plain Exception carrying a fixed message, so callers can only tell
            // the cause apart through InnerException.
            if (!success) throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", innerException);
        }

        /// <summary>
        /// Callers read transaction use through this method and not through the property, so
        /// changing the rule here changes it for all of them.
        /// </summary>
        private bool IsUsingTransaction()
        {
            return UseTransaction;
        }

        /// <summary>
        /// Returns false for every instance, so code that checks this method never takes a disabled
        /// path.
        /// </summary>
        private bool IsDisabled()
        {
            return false;
        }

        /// <summary>
        /// A null string and an empty string both count as not set. LoadConnectionString is one way
        /// this becomes true.
        /// </summary>
        private bool HasConnectionStringSet()
        {
            return !string.IsNullOrEmpty(context.ConnectionString);
        }

        /// <summary>
        /// The result is the IsParallel property, so enabling parallel mode is what makes this
        /// report true.
        /// </summary>
        private bool IsBulkEnabled()
        {
            return IsParallel;
        }

        /// <summary>
        /// Only a direct Connection counts here. A ConnectionFactory alone leaves this false, even
        /// though ResolveProvider can use the factory.
        /// </summary>
        private bool HasConnection()
        {
            return this.Connection != null;
        }

        /// <summary>
        /// A name made only of spaces counts as set, because the check only rejects null and empty.
        /// </summary>
        private bool HasConnectionName()
        {
            return !string.IsNullOrEmpty(this.ConnectionName);
        }

        private bool HasProviderName()
        {
            // This reads the configuration entry by ConnectionName. It assumes such an entry
            // exists; HasConnectionName only checks that the name is not empty.
            return !string.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[this.ConnectionName].ProviderName);
        }

        /// <summary>
        /// An enum's default is its member with value 0. Setting Provider to that member therefore
        /// reads as not set, and a later ResolveProvider call can overwrite it.
        /// </summary>
        private bool HasProvider()
        {
            return Provider != default(ProviderType);
        }

        /// <summary>
        /// Overwrites whatever the context held before. The same indexer lookup as in
        /// HasProviderName needs a configuration entry under ConnectionName, or the property access
        /// on the lookup result fails.
        /// </summary>
        private void LoadConnectionString()
        {
            context.ConnectionString = ConfigurationManager.ConnectionStrings[this.ConnectionName].ConnectionString;
        }

        /// <summary>
        /// Sets Provider from the runtime type of Connection, or from a connection made by
        /// ConnectionFactory when Connection is null. For most types it also records the assembly
        /// that type was loaded from in AssemblyLoader, so later code can reach driver types
        /// through it. Throws when nothing matches.
        /// </summary>
        private void ResolveProvider()
        {
            // Used only by the factory branch. The Connection branch declares its own local named
            // conn for each wrapper case instead.
            DbConnection innerConnection;
            // Each matching case sets this, and the throw at the end of the method depends on it,
            // so any new provider case must set it too.
            bool success = false;
            // A set Connection takes precedence. The factory is never called when Connection is
            // present, even if the Connection's type matches nothing.
            if (Connection != null)
            {
                
                // The SqlConnection check runs before CustomProvider is looked at. A SqlConnection
                // therefore always resolves to SqlServer, even when a custom provider is
                // configured.
                if (Connection.GetType().IsOfTypeName("SqlConnection"))
                {
                    // Unlike the other cases, which assign a static-looking property directly, the
                    // SqlClient assembly is recorded through a method that takes this instance.
                    AssemblyLoader.SetSqlClientAssembly(this, Connection.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    success = true;
                }

                if (!success)
                {
                    // For any connection type other than SqlConnection, a set CustomProvider wins
                    // over all the name matches below. Its ProviderType is used as is, and no
                    // assembly is recorded.
                    if (this.CustomProvider != null)
                    {
                        Provider = this.CustomProvider.ProviderType;
                        success = true;
                    }
                }

                if (!success)
                {
                    // The comparisons below are exact matches on the full type name. A subclass or
                    // a type in another namespace has a different full name and falls through to
                    // the exception at the end.
                    string connFullName = Connection.GetType().FullName;

                    if (connFullName == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        AssemblyLoader.SqlServerCeAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        success = true;
                    }
                    else if (connFullName == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        AssemblyLoader.MySqlAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.MySql.MySqlConnection" || connFullName == "Devart.Data.MySql.Entity.MySqlEntityConnection")
                    {
                        // This case accepts both the plain connection type and the entity
                        // connection type. The factory branch below accepts only the plain type.
                        AssemblyLoader.MySqlDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        success = true;
                    }
                    else if (connFullName == "MySqlConnector.MySqlConnection")
                    {
                        AssemblyLoader.MySqlConnectorAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlConnector;
                        success = true;
                    }
                    else if (connFullName == "System.Data.SQLite.SQLiteConnection")
                    {
                        AssemblyLoader.SQLiteAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        success = true;
                    }
                    else if (connFullName == "Microsoft.Data.Sqlite.SqliteConnection")
                    {
                        AssemblyLoader.SqliteMicrosoftAssembly = this.Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.SQLite.SQLiteConnection" || connFullName.StartsWith("Devart.Data.SQLite.Entity."))
                    {
                        AssemblyLoader.SQLiteDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteDevArt;
                        success = true;
                    }
                    else if (connFullName == "Npgsql.NpgsqlConnection")
                    {
                        AssemblyLoader.NpgsqlAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.PostgreSql.PgSqlConnection")
                    {
                        AssemblyLoader.PostgreSqlDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        success = true;
                    }
                    else if (connFullName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        AssemblyLoader.FirebirdAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        success = true;
                    }
                    else if (connFullName == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        AssemblyLoader.OracleAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        success = true;
                    }
                    else if (connFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        AssemblyLoader.OracleManagedAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.Oracle.OracleConnection" || connFullName.StartsWith("Devart.Data.Oracle.Entity."))
                    {
                        AssemblyLoader.OracleDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        success = true;
                    }
                    else if (connFullName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        // For the three wrapper cases, the wrapper's own assembly is recorded
                        // first. The wrapped connection is then unwrapped and its type decides the
                        // provider.
                        AssemblyLoader.GlimpseAssembly = Connection.GetType().GetAssemblyCore();
                        DbConnection conn = ConnectionBuilder.UnwrapProfiledConnection(Connection);
                        if (conn.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, conn.GetType().GetAssemblyCore());
                            Provider = ProviderType.GlimpseSqlServer;
                            success = true;
                        }
                        else
                        {
                            // The name is set back to the wrapper's own full name, so success
                            // stays false. Any inner connection other than SqlConnection ends at
                            // the exception after the branches.
                            connFullName = Connection.GetType().FullName;
                        }
                    }
                    else if (connFullName == "StackExchange.Profiling.Data.ProfiledDbConnection")
                    {
                        AssemblyLoader.MiniProfilerAssembly = Connection.GetType().GetAssemblyCore();
                        DbConnection conn = ConnectionBuilder.UnwrapProfiledConnection(Connection);
                        if (conn.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, conn.GetType().GetAssemblyCore());
                            Provider = ProviderType.MiniProfilerSqlServer;
                            success = true;
                        }
                        else
                        {
                            // Same outcome as the previous wrapper case: an inner connection other
                            // than SqlConnection leaves success false.
                            connFullName = Connection.GetType().FullName;
                        }
                    }
                    else if (connFullName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                        DbConnection conn = ConnectionBuilder.UnwrapProfiledConnection(Connection);
                        if (conn.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, conn.GetType().GetAssemblyCore());
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            success = true;
                        }
                        else
                        {
                            // Here, unlike the other two wrapper cases, the name is replaced by
                            // the inner connection's name. Three Oracle-style inner types can
                            // therefore still resolve.
                            connFullName = conn.GetType().FullName;
                            if (connFullName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                // The assembly stored is the wrapper's, the same value already set
                                // when this case began. The inner Oracle driver's assembly is not
                                // recorded.
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                success = true;
                            }
                            else if (connFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                success = true;
                            }
                            else if (connFullName == "Devart.Data.Oracle.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                success = true;
                            }
                        }
                    }
                    else if (connFullName == "Effort.Provider.EffortConnection")
                    {
                        // This is the last case. Every other full name leaves success false, and
                        // the method throws after the branches.
                        AssemblyLoader.EffortAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        success = true;
                    }
                }
            }
            else if (this.ConnectionFactory != null)
            {
                // The factory is called on every ResolveProvider call. Its connection is used to
                // read its type and, for wrappers, to unwrap it, and it is not stored on this
                // instance. A null result fails at the GetType call below.
                DbConnection conn = this.ConnectionFactory();

                // This branch does not check CustomProvider, unlike the Connection path. A
                // factory connection is resolved from its type alone.
                if (conn.GetType().IsOfTypeName("SqlConnection"))
                {
                    AssemblyLoader.SetSqlClientAssembly(this, conn.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    success = true;
                }

                if (!success)
                {
                    string connFullName = conn.GetType().FullName;

                    if (connFullName == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        AssemblyLoader.SqlServerCeAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        success = true;
                    }
                    else if (connFullName == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        AssemblyLoader.MySqlAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.MySql.MySqlConnection")
                    {
                        // Only the exact plain type name matches here. The entity connection name
                        // accepted in the Connection branch is not recognized for factory
                        // connections.
                        AssemblyLoader.MySqlDevArtAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        success = true;
                    }
                    else if (connFullName == "MySqlConnector.MySqlConnection")
                    {

                        AssemblyLoader.MySqlConnectorAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlConnector;
                        success = true;
                    }
                    else if (connFullName == "System.Data.SQLite.SQLiteConnection")
                    {
                        AssemblyLoader.SQLiteAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        success = true;
                    }
                    else if (connFullName == "Microsoft.Data.Sqlite.SqliteConnection")
                    {
                        AssemblyLoader.SqliteMicrosoftAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.SQLite.SQLiteConnection" || connFullName.StartsWith("Devart.Data.SQLite.Entity."))
                    {
                        AssemblyLoader.SQLiteDevArtAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteDevArt;
                        success = true;
                    }
                    else if (connFullName == "Npgsql.NpgsqlConnection")
                    {
                        AssemblyLoader.NpgsqlAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.PostgreSql.PgSqlConnection")
                    {
                        AssemblyLoader.PostgreSqlDevArtAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        success = true;
                    }
                    else if (connFullName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        AssemblyLoader.FirebirdAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        success = true;
                    }
                    else if (connFullName == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        AssemblyLoader.OracleAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        success = true;
                    }
                    else if (connFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        AssemblyLoader.OracleManagedAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        success = true;
                    }
                    else if (connFullName == "Devart.Data.Oracle.OracleConnection")
                    {
                        // Exact name only. The entity-namespace prefix accepted in the Connection
                        // branch is not checked for factory connections.
                        AssemblyLoader.OracleDevArtAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        success = true;
                    }
                    else if (connFullName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        // The wrapper's assembly is recorded before unwrapping, so it stays set
                        // even when the inner type matches nothing and the method throws.
                        AssemblyLoader.GlimpseAssembly = conn.GetType().GetAssemblyCore();
                        innerConnection = ConnectionBuilder.UnwrapProfiledConnection(conn);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.GlimpseSqlServer;
                            success = true;
                        }
                        else
                            connFullName = conn.GetType().FullName;
                    }
                    else if (connFullName == "StackExchange.Profiling.Data.ProfiledDbConnection")
                    {
                        AssemblyLoader.MiniProfilerAssembly = conn.GetType().GetAssemblyCore();
                        // The inner connection is stored in innerConnection, declared at the top
                        // of the method, rather than in a local of this case.
                        innerConnection = ConnectionBuilder.UnwrapProfiledConnection(conn);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.MiniProfilerSqlServer;
                            success = true;
                        }
                        else
                            connFullName = conn.GetType().FullName;
                    }
                    else if (connFullName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        // Prefix match on the wrapper namespace, as in the Connection branch. The
                        // inner type then decides between SQL Server and the three Oracle-style
                        // providers.
                        AssemblyLoader.HibernatingRhinosAssembly = conn.GetType().GetAssemblyCore();
                        innerConnection = ConnectionBuilder.UnwrapProfiledConnection(conn);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlClientAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            success = true;
                        }
                        else
                        {
                            // The inner connection's name replaces the wrapper's, so the Oracle
                            // checks below test the wrapped driver type.
                            connFullName = innerConnection.GetType().FullName;
                            if (connFullName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                // The assembly recorded is the wrapper's (conn), not the inner
                                // Oracle driver's, matching the Connection branch.
                                AssemblyLoader.HibernatingRhinosAssembly = conn.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                success = true;
                            }
                            else if (connFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = conn.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                success = true;
                            }
                            else if (connFullName == "Devart.Data.Oracle.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = conn.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                success = true;
                            }
                        }
                    }
                    else if (connFullName == "Effort.Provider.EffortConnection")
                    {
                        // Final factory case. Any unmatched full name leaves success false and
                        // reaches the throw below.
                        AssemblyLoader.EffortAssembly = conn.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        success = true;
                    }
                }
            }

            // Reached when neither Connection nor ConnectionFactory is set, or when no type
            // matched. Callers can avoid this by setting Provider.
            if (!success) throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
        }
        #endregion
    }
}
