/*
 * Maps configured delete-key column names onto schema columns and registers them in the shared
 * context, and works out which database provider a connection belongs to. ResolveDeleteKeyColumns
 * reuses a mapping already in Context.ParentTables when it points at the same schema column with
 * an equivalent converter; otherwise it builds a new one and adds it to three context lists.
 * ResolveProvider takes Connection2, or a connection made by ConnectionFactory2 when Connection2
 * is null, and compares its runtime type against a fixed, ordered series of known type names. On a
 * match it records the type's assembly and sets Provider. The small predicates report settings and
 * connection-string state read from fields and configuration, and both resolvers throw a plain
 * Exception when they cannot finish.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Validation;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GarbeNia.Internal;
using InformationSchema = GarbeNia.Internal.InformationSchema;

using GarbeNia;

namespace GarbeNia
{
	/// <summary>
	/// A bulk operations.
	/// </summary>
	public partial class BulkOperation : IDisposable
	{
		/// <summary>
		/// Registers one column mapping per name in ColumnSynchronizeDeleteKeySubsetNames. When the
		/// name list is empty, nothing is added and no exception is thrown. Any exception raised
		/// inside the loop, from lookup, accessor creation or list insertion, is caught and
		/// rethrown as the inner exception of a generic wrapper. Mappings added for earlier names
		/// stay in the context lists when a later name fails.
		/// </summary>
		private void ResolveDeleteKeyColumns()
		{
			// Declared outside the loop and overwritten for every name, so each iteration must
			// assign both before reading them.
			InformationSchema.Column column=default(InformationSchema.Column);
			bool isFound=default(bool);
			// Becomes true only after every name has been processed; any earlier exit through an
			// exception leaves it false, which triggers the wrapper exception below.
			bool isResolved = false;
			Exception error = null;
			try
			{
				foreach (var name in ColumnSynchronizeDeleteKeySubsetNames)
				{
					// An override changes only the name used to find the schema column. The
					// accessor is still built from the original name, so a property "Id"
					// overridden to "CustomerId" reads "Id" from entities but binds to the
					// "CustomerId" column.
					var columnName=name;
					if (ColumnNameOverrides != null)
					{
						if (ColumnNameOverrides.ContainsKey(columnName))
						{
							columnName=ColumnNameOverrides[columnName];
						}
					}
					var accessor=Context.Options.CreateAccessor(name);
					// The column is looked up with the context's identity setting and the
					// instance's case-sensitivity flag.
					column=FindColumn(columnName, Context.UseIdentity, CaseSensitiveLookup, false);
					// Reset for each name so that a match for a previous name cannot suppress
					// creation of a mapping for this one.
					isFound=false;
					foreach (var mapping in Context.ParentTables)
					{
						// Matching is by object identity of the schema column, so FindColumn must
						// return the same column instances the existing mappings hold.
						if (ReferenceEquals(mapping.SchemaColumn, column))
						{
							// The converter and the new accessor are compared through their string
							// forms, not by reference, so separately created but equivalent
							// accessors count as the same mapping.
							if (mapping.Converter.ToString() == accessor.ToString())
							{
								isFound=true;
								// Notices gets each existing mapping at most once; a name listed
								// twice, or one already noticed elsewhere, does not add a
								// duplicate.
								if (Context.Notices.Contains(mapping))
								{
									break;
								}
								Context.Notices.Add(mapping);
								break;
							}
						}
					}
					if (!isFound)
					{
						// Direction None marks the new mapping as neither input nor output column;
						// it is created only so the key can take part in the operation.
						var columnInfo=new BulkColumnInfo
						{
							Converter=accessor, SchemaColumn=column, Direction=ColumnMappingDirectionType.None
						};
						// Collation and SourceName both receive the escaped column name,
						// DefaultExpression the raw name, and TargetName the column's CLR type
						// name.
						columnInfo.Collation=columnInfo.SchemaColumn.EscapedName;
						columnInfo.DefaultExpression=columnInfo.SchemaColumn.Name;
						columnInfo.SourceName=columnInfo.Collation;
						columnInfo.TargetName=columnInfo.SchemaColumn.clrTypeName;
						// The same object goes into all three lists, so a later change to it
						// through one list is visible through the others, and a later name
						// resolving to this column and accessor finds it in ParentTables.
						Context.Chunks.Add(columnInfo);
						Context.ParentTables.Add(columnInfo);
						Context.Notices.Add(columnInfo);
					}
				}
				isResolved = true;
			}
			catch (Exception ex)
			{
				error = ex;
			}
			if (!isResolved)
			{
				// The original exception, if any, is kept as the inner exception.
				throw new Exception(@"An error occured while resolving " + @"ColumnPrimaryKey expression or " + @"name. See the inner exception for details.", error);
			}
		}
		/// <summary>
		/// Reports the IsCompiled field directly.
		/// </summary>
		private bool IsProviderSpecified()
		{
			return IsCompiled;
		}
		/// <summary>
		/// Always false, so callers branching on it never take the unsupported path.
		/// </summary>
		private bool IsUnsupported()
		{
			return false;
		}
		/// <summary>
		/// True once Context.SchemaName holds a non-empty value, such as the string stored by
		/// LoadConnectionString.
		/// </summary>
		private bool HasSyncConnectionString()
		{
			return !string.IsNullOrEmpty(Context.SchemaName);
		}
		/// <summary>
		/// Reports UseParallelSetting directly.
		/// </summary>
		private bool IsSchemaLoaded()
		{
			return UseParallelSetting;
		}
		private bool HasSourceConnection()
		{
			return Connection2 != null;
		}
		/// <summary>
		/// Checks only that a name is set, not that configuration contains an entry with that name.
		/// </summary>
		private bool HasConnectionStringName()
		{
			return !string.IsNullOrEmpty(ConnectionNameSetting);
		}
		private bool HasConnectionStringProvider()
		{
			// ConfigurationManager's indexer returns null for a name that is not configured, so
			// this needs the entry named by ConnectionNameSetting to exist.
			return !string.IsNullOrEmpty(ConfigurationManager.ConnectionStrings[ConnectionNameSetting].ProviderName);
		}
		/// <summary>
		/// Any provider other than ProviderType.Default counts as explicitly set.
		/// </summary>
		private bool HasProviderSet()
		{
			return Provider != ProviderType.Default;
		}
		private void LoadConnectionString()
		{
			// Stores the configured connection string in Context.SchemaName, which makes
			// HasSyncConnectionString true when that string is non-empty. It needs the same
			// configuration entry to exist as HasConnectionStringProvider.
			Context.SchemaName = ConfigurationManager.ConnectionStrings[ConnectionNameSetting].ConnectionString;
		}
		/// <summary>
		/// Sets Provider from the runtime type of a connection. Connection2 takes precedence;
		/// ConnectionFactory2 is used only when Connection2 is null. If neither is set, or no check
		/// matches, the method throws. Each check is guarded by isResolved, so the first match wins
		/// and later checks are skipped.
		/// </summary>
		private void ResolveProvider()
		{
			var isResolved = false;
			if (Connection2 != null)
			{
				// The SqlConnection check comes before everything else, including CustomProvider,
				// so a SqlConnection always resolves to SqlServer even when a custom provider is
				// configured.
				if (Connection2.GetType().IsOfTypeName(@"SqlConnection"))
				{
					ProviderAssemblies.RegisterBulkAssembly(this, Connection2.GetType().GetAssemblyCore());
					Provider=ProviderType.SqlServer;
					isResolved = true;
				}
				if (!isResolved)
				{
					// For any type that is not a SqlConnection, a configured CustomProvider
					// decides the provider before any of the type-name checks below are tried.
					if (CustomProvider != null)
					{
						Provider=CustomProvider.Provider;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"System.Data.SqlServerCe.SqlCeConnection")
					{
						ProviderAssemblies.SqlServerCeAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.SqlServerCompact;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"MySql.Data.MySqlClient.MySqlConnection")
					{
						ProviderAssemblies.MySqlDataAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.MySql;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					// Two type names map to the same provider here, a plain connection and an
					// entity connection.
					if (typeName == @"Devart.Data.MySql.MySqlConnection" || typeName == @"Devart.Data.MySql.Entity.MySqlEntityConnection")
					{
						ProviderAssemblies.DevartMySqlAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.MySqlDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"MySqlConnector.MySqlConnection")
					{
						ProviderAssemblies.MySqlConnectorAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.MySqlConnector;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"System.Data.SQLite.SQLiteConnection")
					{
						ProviderAssemblies.SqliteSystemAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLite;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Microsoft.Data.Sqlite.SqliteConnection")
					{
						ProviderAssemblies.MicrosoftSqliteAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLiteMicrosoft;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					// Besides the exact connection name, any type in the entity namespace matches,
					// through a prefix test.
					if (typeName == @"Devart.Data.SQLite.SQLiteConnection" || typeName.StartsWith(@"Devart.Data.SQLite.Entity."))
					{
						ProviderAssemblies.DevartSqliteAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLiteDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Npgsql.NpgsqlConnection")
					{
						ProviderAssemblies.NpgsqlAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.PostgreSql;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Devart.Data.PostgreSql.PgSqlConnection")
					{
						ProviderAssemblies.DevartPostgreSqlAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.PostgreSqlDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"FirebirdSql.Data.FirebirdClient.FbConnection")
					{
						ProviderAssemblies.FirebirdClientAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.Firebird;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Oracle.DataAccess.Client.OracleConnection")
					{
						ProviderAssemblies.OracleDataAccessAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.Oracle;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Oracle.ManagedDataAccess.Client.OracleConnection")
					{
						ProviderAssemblies.OracleManagedDataAccessAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.OracleManaged;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Devart.Data.Oracle.OracleConnection")
					{
						ProviderAssemblies.DevartOracleAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.OracleDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					// Entity-namespace types fall back to the same provider and assembly slot as
					// the plain connection matched just above.
					if (typeName.StartsWith(@"Devart.Data.Oracle.Entity."))
					{
						ProviderAssemblies.DevartOracleAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.OracleDevArt;
						isResolved = true;;
					}
				}
				// Wrapper connections are identified by their own type name; the provider is then
				// chosen from the inner connection returned by the helper. These branches form one
				// if/else-if chain, so at most one of them runs.
				if (!isResolved)
				{
					var typeName=Connection2.GetType().FullName;
					if (typeName == @"Glimpse.Ado.AlternateType.GlimpseDbConnection")
					{
						ProviderAssemblies.GlimpseAdoAssembly = Connection2.GetType().GetAssemblyCore();
						// If the inner connection is not a SqlConnection, isResolved stays false
						// and the method ends in the exception below.
						var innerConnection=DefaultConnectionHelper.WrapConnection(Connection2);
						if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
						{
							ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
							Provider=ProviderType.GlimpseSqlServer;
							isResolved = true;
						}
					}
					else if (typeName == @"StackExchange.Profiling.Data.ProfiledDbConnection")
					{
						ProviderAssemblies.MiniProfilerAssembly = Connection2.GetType().GetAssemblyCore();
						var innerConnection=ConnectionUnwrapper.UnwrapProfiled(Connection2);
						if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
						{
							ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
							Provider=ProviderType.MiniProfilerSqlServer;
							isResolved = true;
						}
					}
					else if (typeName.StartsWith_InvariantCulture_Core(@"HibernatingRhinos.Profiler.Appender"))
					{
						ProviderAssemblies.HibernatingRhinosAssembly = Connection2.GetType().GetAssemblyCore();
						// For this wrapper the inner connection may be a SqlConnection or one of
						// three Oracle connection types, each giving its own provider value. Any
						// other inner type leaves the provider unresolved.
						var innerConnection=SqlConnectionHelper.WrapConnection(Connection2);
						if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
						{
							ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
							Provider=ProviderType.HibernatingRhinosAppenderSqlServer;
							isResolved = true;
						}
						else
						{
							var innerTypeName=innerConnection.GetType().FullName;
							if (innerTypeName == @"Oracle.DataAccess.Client.OracleConnection")
							{
								ProviderAssemblies.HibernatingRhinosAssembly = Connection2.GetType().GetAssemblyCore();
								Provider=ProviderType.HibernatingRhinosAppenderOracle;
								isResolved = true;
							}
							else if (innerTypeName == @"Oracle.ManagedDataAccess.Client.OracleConnection")
							{
								ProviderAssemblies.HibernatingRhinosAssembly = Connection2.GetType().GetAssemblyCore();
								Provider=ProviderType.HibernatingRhinosAppenderOracleManaged;
								isResolved = true;
							}
							else if (innerTypeName == @"Devart.Data.Oracle.OracleConnection")
							{
								ProviderAssemblies.HibernatingRhinosAssembly = Connection2.GetType().GetAssemblyCore();
								Provider=ProviderType.HibernatingRhinosAppenderOracleDevArt;
								isResolved = true;
							}
						}
					}
					else if (typeName == @"Effort.Provider.EffortConnection")
					{
						ProviderAssemblies.spareAssembly = Connection2.GetType().GetAssemblyCore();
						Provider = ProviderType.Effort;
						isResolved = true;
					}
				}
			}
			else if (ConnectionFactory2 != null)
			{
				// The factory is invoked here only so that the type of the connection it returns
				// can be inspected.
				var connection=ConnectionFactory2();
				// This path does not consult CustomProvider, so a factory connection resolves only
				// through the type-name checks. For example, a connection whose full name is
				// "Npgsql.NpgsqlConnection" fails every earlier check and is set to PostgreSql at
				// the Npgsql check.
				if (connection.GetType().IsOfTypeName(@"SqlConnection"))
				{
					ProviderAssemblies.RegisterBulkAssembly(this, connection.GetType().GetAssemblyCore());
					Provider=ProviderType.SqlServer;
					isResolved = true;
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"System.Data.SqlServerCe.SqlCeConnection")
					{
						ProviderAssemblies.SqlServerCeAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.SqlServerCompact;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"MySql.Data.MySqlClient.MySqlConnection")
					{
						ProviderAssemblies.MySqlDataAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.MySql;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					// Only the plain connection name is matched on this path; the entity
					// connection name accepted on the Connection2 path is not checked here.
					if (typeName == @"Devart.Data.MySql.MySqlConnection")
					{
						ProviderAssemblies.DevartMySqlAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.MySqlDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"MySqlConnector.MySqlConnection")
					{
						ProviderAssemblies.MySqlConnectorAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.MySqlConnector;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"System.Data.SQLite.SQLiteConnection")
					{
						ProviderAssemblies.SqliteSystemAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLite;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Microsoft.Data.Sqlite.SqliteConnection")
					{
						ProviderAssemblies.MicrosoftSqliteAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLiteMicrosoft;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Devart.Data.SQLite.SQLiteConnection" || typeName.StartsWith(@"Devart.Data.SQLite.Entity."))
					{
						ProviderAssemblies.DevartSqliteAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.SQLiteDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Npgsql.NpgsqlConnection")
					{
						ProviderAssemblies.NpgsqlAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.PostgreSql;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Devart.Data.PostgreSql.PgSqlConnection")
					{
						ProviderAssemblies.DevartPostgreSqlAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.PostgreSqlDevArt;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"FirebirdSql.Data.FirebirdClient.FbConnection")
					{
						ProviderAssemblies.FirebirdClientAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.Firebird;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Oracle.DataAccess.Client.OracleConnection")
					{
						ProviderAssemblies.OracleDataAccessAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.Oracle;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Oracle.ManagedDataAccess.Client.OracleConnection")
					{
						ProviderAssemblies.OracleManagedDataAccessAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.OracleManaged;
						isResolved = true;
					}
				}
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Devart.Data.Oracle.OracleConnection")
					{
						ProviderAssemblies.DevartOracleAssembly = connection.GetType().GetAssemblyCore();
						Provider = ProviderType.OracleDevArt;
						isResolved = true;
					}
				}
				// As on the Connection2 path, wrapper types resolve through their inner
				// connection, and an unrecognised inner type leaves the provider unresolved.
				if (!isResolved)
				{
					var typeName=connection.GetType().FullName;
					if (typeName == @"Glimpse.Ado.AlternateType.GlimpseDbConnection")
					{
						ProviderAssemblies.GlimpseAdoAssembly = connection.GetType().GetAssemblyCore();
						var innerConnection=DefaultConnectionHelper.WrapConnection(connection);
						if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
						{
							ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
							Provider=ProviderType.GlimpseSqlServer;
							isResolved = true;
						}
					}
					else if (typeName == @"StackExchange.Profiling.Data.ProfiledDbConnection")
					{
						ProviderAssemblies.MiniProfilerAssembly = connection.GetType().GetAssemblyCore();
						var innerConnection=ConnectionUnwrapper.UnwrapProfiled(connection);
						if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
						{
							ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
							Provider=ProviderType.MiniProfilerSqlServer;
							isResolved = true;
						}
					}
					else
					{
						if (typeName.StartsWith_InvariantCulture_Core(@"HibernatingRhinos.Profiler.Appender"))
						{
							ProviderAssemblies.HibernatingRhinosAssembly = connection.GetType().GetAssemblyCore();
							var innerConnection=SqlConnectionHelper.WrapConnection(connection);
							if (innerConnection.GetType().IsOfTypeName(@"SqlConnection"))
							{
								ProviderAssemblies.RegisterBulkAssembly(this, innerConnection.GetType().GetAssemblyCore());
								Provider=ProviderType.HibernatingRhinosAppenderSqlServer;
								isResolved = true;
							}
							else
							{
								var innerTypeName=innerConnection.GetType().FullName;
								if (innerTypeName == @"Oracle.DataAccess.Client.OracleConnection")
								{
									ProviderAssemblies.HibernatingRhinosAssembly = connection.GetType().GetAssemblyCore();
									Provider=ProviderType.HibernatingRhinosAppenderOracle;
									isResolved = true;
								}
								else if (innerTypeName == @"Oracle.ManagedDataAccess.Client.OracleConnection")
								{
									ProviderAssemblies.HibernatingRhinosAssembly = connection.GetType().GetAssemblyCore();
									Provider=ProviderType.HibernatingRhinosAppenderOracleManaged;
									isResolved = true;
								}
								else if (innerTypeName == @"Devart.Data.Oracle.OracleConnection")
								{
									ProviderAssemblies.HibernatingRhinosAssembly = connection.GetType().GetAssemblyCore();
									Provider=ProviderType.HibernatingRhinosAppenderOracleDevArt;
									isResolved = true;
								}
							}
						}
						// The isResolved guard keeps this check from overriding a provider already
						// set by the wrapper branch above it.
						if (!isResolved && typeName == @"Effort.Provider.EffortConnection")
						{
							ProviderAssemblies.spareAssembly = connection.GetType().GetAssemblyCore();
							Provider = ProviderType.Effort;
							isResolved = true;
						}
					}
				}
			}
			// Reached when neither connection source is set or when no type-name check matched.
			if (!isResolved)
            {
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
		}
	}
}
