/*
 * Works out how a bulk operation reaches its database and which key columns it maps. It picks the
 * provider from the type of the supplied connection, or of one made by a factory, and throws when
 * no type matches. It reads a named connection string and its provider name from the application
 * configuration file. It adds column mappings for the names used as the delete-synchronization key
 * subset. ResolveProvider writes Provider and records the connection type's assembly in
 * AssemblyResolver; the key-mapping method reads and extends the shared Context lists
 * ReadOnlyColumns, MatchedColumns and SizedColumns; the Has... predicates only read state.
 */
using System;
using System.Configuration;
using System.Data.Common;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>
    /// Class BulkOperation.
    /// </summary>
    public partial class BulkOperation : IDisposable
    {
        #region Method

        /// <summary>
        /// Makes sure every name in ColumnSynchronizeDeleteKeySubsetNames has a mapping in
        /// Context.MatchedColumns. It reuses an existing ReadOnlyColumns mapping for the same
        /// column and member, or builds a new one. A repeated name finds the mapping made for its
        /// first occurrence, as long as FindColumn returns the same column object and the accessor
        /// text matches, so the lists gain no second copy.
        /// </summary>
        private void ResolveSynchronizeDeleteKeySubsetMappings()
        {
            // The flag turns true only after the whole loop has run, so any exception thrown part
            // way through leaves it false and is rethrown, wrapped, after the catch block.
            bool exceptionIsNull = false;
            Exception exception = null;

            try
            {
                foreach (var name in this.ColumnSynchronizeDeleteKeySubsetNames)
                {
                    // fieldOriginal starts as the member name and may be replaced by its alias
                    // below. The bare name is still used to build the accessor, and only the alias
                    // is used for the column lookup.
                    var fieldOriginal = name;

                    // Is property alias
                    if (this.ColumnNameOverrides != null)
                    {
                        // For example, with the names ["Id"] and the overrides {"Id":
                        // "ProductID"}, the accessor is built for "Id" while the column is
                        // searched as "ProductID".
                        if (this.ColumnNameOverrides.ContainsKey(fieldOriginal))
                        {
                            //Set field with alias
                            fieldOriginal = this.ColumnNameOverrides[fieldOriginal];
                        }
                    }

                    // The accessor is built from the unaliased name, because it describes the
                    // object member rather than the database column.
                    var property = this.Context.Metadata.CreateAccessor(name);

                    // The lookup follows the context's temp-table flag and CaseSensitive2. A
                    // missing column surfaces here or later as an exception, which the catch block
                    // below wraps.
                    var column = this.FindColumn(fieldOriginal, this.Context.IsTempTable, this.CaseSensitive2, false);
                    var hasColumnFound = false;

                    // Find column into mapping
                    foreach (var columnMapping in this.Context.ReadOnlyColumns)
                    {
                        // The match uses object identity, so it relies on FindColumn returning the
                        // same column instance that existing mappings hold.
                        if (object.ReferenceEquals(columnMapping.SchemaColumn, column))
                        {
                            // The schema column and the member must both match. Two mappings can
                            // share one column but point at different members, and only the one
                            // for this member is reused.
                            if (columnMapping.Reference.ToString() == property.ToString())
                            {
                                hasColumnFound = true;
                                // The mapping is already matched, so adding it again would list
                                // the column twice in MatchedColumns.
                                if (this.Context.MatchedColumns.Contains(columnMapping))
                                {
                                    break;
                                }

                                this.Context.MatchedColumns.Add(columnMapping);
                                break;
                            }
                        }
                    }

                    // No existing mapping covers this column and member, so a new one is made with
                    // Direction None. That marks it as added for key matching rather than for
                    // reading or writing values.
                    if (!hasColumnFound)
                    {
                        var columnMappingItem = new ColumnMappingState
                        {
                            Reference = property,
                            SchemaColumn = column,
                            Direction = ColumnMappingDirectionType.None
                        };

                        // These fields are filled from the schema column: the name, the escaped
                        // name (which ColumnName also takes through DbTypeName) and the alias.
                        columnMappingItem.CollationName = columnMappingItem.SchemaColumn.Name;
                        columnMappingItem.DbTypeName = columnMappingItem.SchemaColumn.EscapedName;
                        columnMappingItem.ColumnName = columnMappingItem.DbTypeName;
                        columnMappingItem.DataTypeName = columnMappingItem.SchemaColumn.Alias;

                        // The new mapping goes into all three lists. Adding it to ReadOnlyColumns
                        // is what lets a later duplicate name find it in the search loop above.
                        this.Context.SizedColumns.Add(columnMappingItem);
                        this.Context.ReadOnlyColumns.Add(columnMappingItem);
                        if (!this.Context.MatchedColumns.Contains(columnMappingItem))
                        {
                            this.Context.MatchedColumns.Add(columnMappingItem);
                        }
                    }
                }

                exceptionIsNull = true;
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            // The original error travels as the inner exception, so its type and stack stay
            // available to callers.
            if (!exceptionIsNull)
            {
                throw new Exception("An error occured while resolving ColumnPrimaryKey expression or name. See the inner exception for details.", exception);
            }
        }

        private bool CanUseTransaction()
        {
            return this.UseInternalTransaction;
        }

        /// <summary>
        /// Always false, so this check never reports a feature as unsupported.
        /// </summary>
        private bool IsUnsupportedFeature()
        {
            return false;
        }

        private bool HasConnectionString()
        {
            // Context.ConnectionString holds the connection string once LoadConnectionString has run, so this
            // reports whether that value is present.
            return !String.IsNullOrEmpty(this.Context.ConnectionString);
        }

        /// <summary>
        /// Returns the DisableSourceCopy setting unchanged.
        /// </summary>
        private bool HasInitializedState()
        {
            return this.DisableSourceCopy;
        }

        private bool HasConnection()
        {
            // Only tests whether a connection object was supplied, not whether it is open.
            return this.Connection2 != null;
        }

        private bool HasConnectionName()
        {
            return !String.IsNullOrEmpty(this.ConnectionName2);
        }

        /// <summary>
        /// ConnectionName2 must name an entry in the configuration. For an unknown name the
        /// ConnectionStrings indexer returns null, and reading ProviderName then throws a
        /// NullReferenceException rather than returning false.
        /// </summary>
        private bool HasProviderName()
        {
            return !String.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[this.ConnectionName2].ProviderName);
        }

        private bool HasProviderType()
        {
            return this.Provider != ProviderType.None;
        }

        /// <summary>
        /// Has the same precondition as HasProviderName: an unknown ConnectionName2 gives a null
        /// entry and the property read throws.
        /// </summary>
        private void LoadConnectionString()
        {
            // Stores the configured connection string in Context.ConnectionString, which HasConnectionString
            // reads.
            this.Context.ConnectionString = ConfigurationManager.ConnectionStrings[this.ConnectionName2].ConnectionString;
        }

        /// <summary>
        /// Sets Provider from the runtime type of Connection2, or, when that is null, of a
        /// connection made by ConnectionFactory2. It also stores the matching type's assembly in
        /// AssemblyResolver. Wrapper connections are unwrapped and classified by the inner
        /// connection. Any path that ends with found still false reaches the exception at the end.
        /// </summary>
        private void ResolveProvider()
        {
            var found = false;

            // A supplied connection takes priority: the factory is consulted only when Connection2
            // is null.
            if (this.Connection2 != null)
            {
                // The SqlConnection check runs before every other test, so a SQL Server connection
                // is classified even when a CustomProvider is set.
                if (this.Connection2.GetType().IsOfTypeName("SqlConnection"))
                {
                    AssemblyResolver.SetSqlServerAssembly(this, this.Connection2.GetType().GetAssemblyCore());
                    this.Provider = ProviderType.SqlServer;
                    found = true;
                }

                if (!found)
                {
                    // On this path a CustomProvider overrides every full-name check below. For
                    // example, a Npgsql.NpgsqlConnection then takes the custom provider's
                    // ProviderType instead of PostgreSql.
                    if (this.CustomProvider != null)
                    {
                        this.Provider = this.CustomProvider.ProviderType;
                        found = true;
                    }
                }

                // Leaves before the full-name comparisons once either the SqlConnection check or
                // CustomProvider has decided the provider.
                if (found)
                {
                    return;
                }

                // The comparisons below use the exact full type name, including its namespace, so
                // subclasses or renamed types do not match.
                var typeFullName = this.Connection2.GetType().FullName;

                if (typeFullName == "System.Data.SqlServerCe.SqlCeConnection")
                {
                    AssemblyResolver.SqlServerCeAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.SqlServerCompact;
                    found = true;
                }
                else if (typeFullName == "MySql.Data.MySqlClient.MySqlConnection")
                {
                    AssemblyResolver.MySqlAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.MySql;
                    found = true;
                }
                else if (typeFullName == "Devart.Data.MySql.MySqlConnection" || typeFullName == "Devart.Data.MySql.Entity.MySqlEntityConnection")
                {
                    AssemblyResolver.MySqlDevArtAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.MySqlDevArt;
                    found = true;
                }
                else if (typeFullName == "MySqlConnector.MySqlConnection")
                {
                    AssemblyResolver.MySqlConnectorAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.MySqlConnector;
                    found = true;
                }
                else if (typeFullName == "System.Data.SQLite.SQLiteConnection")
                {
                    AssemblyResolver.SQLiteAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.SQLite;
                    found = true;
                }
                else if (typeFullName == "Microsoft.Data.Sqlite.SqliteConnection")
                {
                    AssemblyResolver.SQLiteMicrosoftAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.SQLiteMicrosoft;
                    found = true;
                }
                else if (typeFullName == "Devart.Data.SQLite.SQLiteConnection" || typeFullName.StartsWith("Devart.Data.SQLite.Entity."))
                {
                    AssemblyResolver.SQLiteDevArtAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.SQLiteDevArt;
                    found = true;
                }
                else if (typeFullName == "Npgsql.NpgsqlConnection")
                {
                    AssemblyResolver.PostgreSqlAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.PostgreSql;
                    found = true;
                }
                else if (typeFullName == "Devart.Data.PostgreSql.PgSqlConnection")
                {
                    AssemblyResolver.PostgreSqlDevArtAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.PostgreSqlDevArt;
                    found = true;
                }
                else if (typeFullName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                {
                    AssemblyResolver.FirebirdAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.Firebird;
                    found = true;
                }
                else if (typeFullName == "Oracle.DataAccess.Client.OracleConnection")
                {
                    AssemblyResolver.OracleAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.Oracle;
                    found = true;
                }
                else if (typeFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                {
                    AssemblyResolver.OracleManagedAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.OracleManaged;
                    found = true;
                }
                else if (typeFullName == "Devart.Data.Oracle.OracleConnection")
                {
                    AssemblyResolver.OracleDevArtAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.OracleDevArt;
                    found = true;
                }
                else if (typeFullName.StartsWith("Devart.Data.Oracle.Entity."))
                {
                    AssemblyResolver.OracleDevArtAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.OracleDevArt;
                    found = true;
                }
                else if (typeFullName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                {
                    AssemblyResolver.GlimpseAssembly = this.Connection2.GetType().GetAssemblyCore();
                    var dataReal = ConnectionUnwrapper.UnwrapConnection(this.Connection2);
                    if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                    {
                        AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                        this.Provider = ProviderType.GlimpseSqlServer;
                        found = true;
                    }
                }
                else if (typeFullName == "StackExchange.Profiling.Data.ProfiledDbConnection")
                {
                    AssemblyResolver.MiniProfilerAssembly = this.Connection2.GetType().GetAssemblyCore();
                    var dataReal = ConnectionUnwrapper2.UnwrapConnection(this.Connection2);
                    if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                    {
                        AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                        this.Provider = ProviderType.MiniProfilerSqlServer;
                        found = true;
                    }
                }
                else if (typeFullName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                {
                    AssemblyResolver.HibernatingRhinosAppenderAssembly = this.Connection2.GetType().GetAssemblyCore();
                    var dataReal = OracleConnectionUnwrapper.UnwrapConnection(this.Connection2);
                    if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                    {
                        AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                        this.Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                        found = true;
                    }
                    else
                    {
                        // The inner type is compared by exact full name, as for unwrapped
                        // connections above. Any inner type not listed leaves found false.
                        var typeFullName2 = dataReal.GetType().FullName;

                        if (typeFullName2 == "Oracle.DataAccess.Client.OracleConnection")
                        {
                            AssemblyResolver.HibernatingRhinosAppenderAssembly = this.Connection2.GetType().GetAssemblyCore();
                            this.Provider = ProviderType.HibernatingRhinosAppenderOracle;
                            found = true;
                        }
                        else if (typeFullName2 == "Oracle.ManagedDataAccess.Client.OracleConnection")
                        {
                            AssemblyResolver.HibernatingRhinosAppenderAssembly = this.Connection2.GetType().GetAssemblyCore();
                            this.Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                            found = true;
                        }
                        else if (typeFullName2 == "Devart.Data.Oracle.OracleConnection")
                        {
                            AssemblyResolver.HibernatingRhinosAppenderAssembly = this.Connection2.GetType().GetAssemblyCore();
                            this.Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                            found = true;
                        }
                    }
                }
                else if (typeFullName == "Effort.Provider.EffortConnection")
                {
                    AssemblyResolver.EffortAssembly = this.Connection2.GetType().GetAssemblyCore();
                    this.Provider = ProviderType.Effort;
                    found = true;
                }
            }
            else if (this.ConnectionFactory2 != null)
            {
                // The factory is invoked here only so that the type of the connection it returns
                // can be inspected. A null result would throw at the GetType call that follows.
                var outsideConnection = this.ConnectionFactory2.Invoke();

                if (outsideConnection.GetType().IsOfTypeName("SqlConnection"))
                {
                    AssemblyResolver.SetSqlServerAssembly(this, outsideConnection.GetType().GetAssemblyCore());
                    this.Provider = ProviderType.SqlServer;
                    found = true;
                }
                else
                {
                    var typeFullName = outsideConnection.GetType().FullName;

                    if (typeFullName == "System.Data.SqlServerCe.SqlCeConnection")
                    {
                        AssemblyResolver.SqlServerCeAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.SqlServerCompact;
                        found = true;
                    }
                    else if (typeFullName == "MySql.Data.MySqlClient.MySqlConnection")
                    {
                        AssemblyResolver.MySqlAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.MySql;
                        found = true;
                    }
                    else if (typeFullName == "Devart.Data.MySql.MySqlConnection")
                    {
                        AssemblyResolver.MySqlDevArtAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.MySqlDevArt;
                        found = true;
                    }
                    else if (typeFullName == "MySqlConnector.MySqlConnection")
                    {
                        AssemblyResolver.MySqlConnectorAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.MySqlConnector;
                        found = true;
                    }
                    else if (typeFullName == "System.Data.SQLite.SQLiteConnection")
                    {
                        AssemblyResolver.SQLiteAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.SQLite;
                        found = true;
                    }
                    else if (typeFullName == "Microsoft.Data.Sqlite.SqliteConnection")
                    {
                        AssemblyResolver.SQLiteMicrosoftAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.SQLiteMicrosoft;
                        found = true;
                    }
                    else if (typeFullName == "Devart.Data.SQLite.SQLiteConnection" || typeFullName.StartsWith("Devart.Data.SQLite.Entity."))
                    {
                        AssemblyResolver.SQLiteDevArtAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.SQLiteDevArt;
                        found = true;
                    }
                    else if (typeFullName == "Npgsql.NpgsqlConnection")
                    {
                        AssemblyResolver.PostgreSqlAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.PostgreSql;
                        found = true;
                    }
                    else if (typeFullName == "Devart.Data.PostgreSql.PgSqlConnection")
                    {
                        AssemblyResolver.PostgreSqlDevArtAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.PostgreSqlDevArt;
                        found = true;
                    }
                    else if (typeFullName == "FirebirdSql.Data.FirebirdClient.FbConnection")
                    {
                        AssemblyResolver.FirebirdAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.Firebird;
                        found = true;
                    }
                    else if (typeFullName == "Oracle.DataAccess.Client.OracleConnection")
                    {
                        AssemblyResolver.OracleAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.Oracle;
                        found = true;
                    }
                    else if (typeFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                    {
                        AssemblyResolver.OracleManagedAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.OracleManaged;
                        found = true;
                    }
                    else if (typeFullName == "Devart.Data.Oracle.OracleConnection")
                    {
                        AssemblyResolver.OracleDevArtAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.OracleDevArt;
                        found = true;
                    }
                    else if (typeFullName == "Glimpse.Ado.AlternateType.GlimpseDbConnection")
                    {
                        AssemblyResolver.GlimpseAssembly = outsideConnection.GetType().GetAssemblyCore();
                        var dataReal = ConnectionUnwrapper.UnwrapConnection(outsideConnection);
                        if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                            this.Provider = ProviderType.GlimpseSqlServer;
                            found = true;
                        }
                    }
                    else if (typeFullName == "StackExchange.Profiling.Data.ProfiledDbConnection")
                    {
                        AssemblyResolver.MiniProfilerAssembly = outsideConnection.GetType().GetAssemblyCore();
                        var dataReal = ConnectionUnwrapper2.UnwrapConnection(outsideConnection);
                        if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                            this.Provider = ProviderType.MiniProfilerSqlServer;
                            found = true;
                        }
                    }
                    else if (typeFullName.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"))
                    {
                        AssemblyResolver.HibernatingRhinosAppenderAssembly = outsideConnection.GetType().GetAssemblyCore();
                        var dataReal = OracleConnectionUnwrapper.UnwrapConnection(outsideConnection);
                        if (dataReal.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyResolver.SetSqlServerAssembly(this, dataReal.GetType().GetAssemblyCore());
                            this.Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            found = true;
                        }
                        else
                        {
                            var typeFullName2 = dataReal.GetType().FullName;

                            if (typeFullName2 == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                AssemblyResolver.HibernatingRhinosAppenderAssembly = outsideConnection.GetType().GetAssemblyCore();
                                this.Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                found = true;
                            }
                            else if (typeFullName2 == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                AssemblyResolver.HibernatingRhinosAppenderAssembly = outsideConnection.GetType().GetAssemblyCore();
                                this.Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                found = true;
                            }
                            else if (typeFullName2 == "Devart.Data.Oracle.OracleConnection")
                            {
                                AssemblyResolver.HibernatingRhinosAppenderAssembly = outsideConnection.GetType().GetAssemblyCore();
                                this.Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                found = true;
                            }
                        }
                    }
                    else if (typeFullName == "Effort.Provider.EffortConnection")
                    {
                        AssemblyResolver.EffortAssembly = outsideConnection.GetType().GetAssemblyCore();
                        this.Provider = ProviderType.Effort;
                        found = true;
                    }
                }
            }

            // Reached with found false when neither a connection nor a factory was supplied, or
            // when no type test matched. A wrapper whose inner connection is not a supported type
            // also ends here.
            if (!found)
            {
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }
        #endregion
    }
}
