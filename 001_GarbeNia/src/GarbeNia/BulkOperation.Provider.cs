/*
 * Works out which database engine a BulkOperation talks to from the runtime type of its
 * connection, then sets Provider and stores that engine's client assembly on AssemblyLoader.
 * ResolveProvider reads Connection when it is set, otherwise one connection made by calling
 * ConnectionFactory, and runs it through the same chain: a SqlConnection check first, a
 * CustomProvider check on the Connection path only, then a switch on the type's full name.
 * Profiler and logging wrappers are unwrapped through helper methods, so Provider names the inner
 * engine while the wrapper's own assembly is also stored. Only the Oracle entity-connection case
 * replaces Connection itself, and every path that sets nothing ends in the final exception.
 */
using System;
using System.Data.Common;
using System.Linq;
using GarbeNia.Internal;

namespace GarbeNia
{
    /// <summary>Represents a public BulkOperation.</summary>
    public partial class BulkOperation : IDisposable
    {
        #region Methods

        /// <summary>
        /// Resolves Provider and records the client library's assembly on AssemblyLoader, reading
        /// Connection when set, otherwise one built by ConnectionFactory. Throws when no
        /// engine matches and IsEFCoreInMemory is false; calling it again repeats the work.
        /// </summary>
        void ResolveProvider()
        {
            // Holds the real connection found behind a wrapper, or the connection built on demand
            // when Connection is null.
            DbConnection innerConnection;

            // Set by whichever rule matches; it gates the CustomProvider check and the early
            // return, and the check at the end turns a false value into an exception.
            var isProviderSet = false;

            // A given connection always wins over ConnectionFactory, so the factory is only
            // called when Connection is null.
            if (Connection != null)
            {
                // A connection that passes IsOfTypeName("SqlConnection") is settled here and
                // returns early, so it never reaches CustomProvider or the switch, even when
                // CustomProvider is set.
                if (Connection.GetType().IsOfTypeName("SqlConnection"))
                {
                    AssemblyLoader.SetSqlServerAssembly(this, Connection.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    isProviderSet = true;
                }

                if (isProviderSet == false)
                {
                    // CustomProvider applies only when the SqlConnection check failed, and it
                    // takes priority over every type name in the switch below; its ProviderType is
                    // copied as is and no assembly is stored on AssemblyLoader.
                    if (CustomProvider != null)
                    {
                        Provider = CustomProvider.ProviderType;
                        isProviderSet = true;
                    }
                }

                if (isProviderSet)
                {
                    // Returning here skips both the switch and the final check, since a provider
                    // has already been chosen.
                    return;
                }


                // Plain cases match the exact full type name, so a subclass with a different name
                // falls to default, while the StartsWith cases match a whole namespace prefix.
                // Example: a connection of type Npgsql.NpgsqlConnection sets Provider to
                // PostgreSql and PostgreSqlAssembly to that type's assembly.
                switch (Connection.GetType().FullName)
                {
                    case "System.Data.SqlServerCe.SqlCeConnection":
                        // Each plain case has the same shape: store the assembly that
                        // GetAssemblyCore returns for the connection type in that engine's
                        // AssemblyLoader slot, then set Provider and the flag.
                        AssemblyLoader.SqlServerCeAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        isProviderSet = true;
                        break;
                    case "MySql.Data.MySqlClient.MySqlConnection":
                        AssemblyLoader.MySqlAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.MySql.MySqlConnection":
                    case "Devart.Data.MySql.Entity.MySqlEntityConnection":
                        // Both the plain and the entity connection names land here; the assembly
                        // is first taken from the connection's own type and then checked for the
                        // parameter type.
                        AssemblyLoader.MySqlDevArtAssembly = Connection.GetType().GetAssemblyCore();

                        // When the connection type's assembly does not contain MySqlParameter, the
                        // lookup falls back to the loaded assembly whose simple name is
                        // Devart.Data.MySql.
                        if (AssemblyLoader.MySqlDevArtAssembly.GetType("Devart.Data.MySql.MySqlParameter") == null)
                        {
                            // SingleOrDefault returns null when no loaded assembly has that name,
                            // which the next check turns into an exception, and throws
                            // InvalidOperationException when more than one does. Only assemblies
                            // already loaded into the current AppDomain are searched, and nothing
                            // is loaded here.
                            AssemblyLoader.MySqlDevArtAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.MySql");
                        }

                        // Rejects both a null lookup result and an assembly that still lacks the
                        // parameter type, so Provider is set to MySqlDevArt only when that type
                        // can be found on MySqlDevArtAssembly.
                        if (AssemblyLoader.MySqlDevArtAssembly is null
                            || AssemblyLoader.MySqlDevArtAssembly.GetType("Devart.Data.MySql.MySqlParameter") == null)
                        {
                            throw new Exception("Oops! The 'Devart.Data.MySql' provider has noot been found");
                        }

                        Provider = ProviderType.MySqlDevArt;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.MySql.Entity.y":
                        // This case does not use the connection's own assembly. It takes the
                        // loaded assembly named Devart.Data.MySql.Entity, requires it to contain
                        // the parameter type and throws otherwise.
                        AssemblyLoader.MySqlDevArtAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(x => x.GetName().Name == "Devart.Data.MySql.Entity");

                        if (AssemblyLoader.MySqlDevArtAssembly is null
                            || AssemblyLoader.MySqlDevArtAssembly.GetType("Devart.Data.MySql.MySqlParameter") == null)
                        {
                            throw new Exception("Oops! The 'Devart.Data.MySql' provider has noot been found");
                        }

                        Provider = ProviderType.MySqlDevArt;
                        isProviderSet = true;
                        break;
                    case "MySqlConnector.MySqlConnection":
                        AssemblyLoader.MySqlConnectorAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlConnector;
                        isProviderSet = true;
                        break;
                    case "System.Data.SQLite.SQLiteConnection":
                        AssemblyLoader.SQLiteAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        isProviderSet = true;
                        break;
                    case "Microsoft.Data.Sqlite.SqliteConnection":
                        AssemblyLoader.SQLiteMicrosoftAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.SQLite.SQLiteConnection":
                    // Any full name that starts with the SQLite entity prefix shares this section
                    // with the plain connection type, and the assembly stored is always that of
                    // the connection's own type.
                    case var name when name.StartsWith("Devart.Data.SQLite.Entity."):
                        AssemblyLoader.SQLiteDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteDevArt;
                        isProviderSet = true;
                        break;
                    case "Npgsql.NpgsqlConnection":
                        AssemblyLoader.PostgreSqlAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.PostgreSql.PgSqlConnection":
                        AssemblyLoader.PostgreSqlDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        isProviderSet = true;
                        break;
                    case "FirebirdSql.Data.FirebirdClient.FbConnection":
                        AssemblyLoader.FirebirdAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        isProviderSet = true;
                        break;
                    case "Oracle.DataAccess.Client.OracleConnection":
                        AssemblyLoader.OracleAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        isProviderSet = true;
                        break;
                    case "Oracle.ManagedDataAccess.Client.OracleConnection":
                        AssemblyLoader.OracleManagedAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.Oracle.OracleConnection":
                        AssemblyLoader.OracleDevArtAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        isProviderSet = true;
                        break;
                    case var name when name.StartsWith("Devart.Data.Oracle.Entity."):
                        // The command's Connection is taken as the real client connection; it
                        // replaces Connection, so every later step of the operation uses that
                        // connection instead of the wrapper.
                        innerConnection = Connection.CreateCommand().Connection;
                        Connection = innerConnection;
                        // The assembly comes from the replaced connection's type, not from the
                        // original wrapper's type.
                        AssemblyLoader.OracleDevArtAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        isProviderSet = true;
                        break;
                    case "Glimpse.Ado.AlternateType.GlimpseDbConnection":
                        AssemblyLoader.GlimpseAssembly = Connection.GetType().GetAssemblyCore();
                        // The wrapper's assembly is stored first, then
                        // BulkConnectionHelper.GetConnection gives the connection it wraps. Only
                        // an inner SqlConnection sets a provider, and Connection itself stays the
                        // wrapper; any other inner type breaks out with the flag still false.
                        innerConnection = BulkConnectionHelper.GetConnection(Connection);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.GlimpseSqlServer;
                            isProviderSet = true;
                        }

                        break;
                    case "StackExchange.Profiling.Data.ProfiledDbConnection":
                        AssemblyLoader.MiniProfilerAssembly = Connection.GetType().GetAssemblyCore();
                        // The global:: qualifier is needed because inside this class the bare name
                        // ConnectionFactory binds to the ConnectionFactory member, not to the type
                        // of that name.
                        innerConnection = global::ConnectionFactory.GetWrappedConnection(Connection);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.MiniProfilerSqlServer;
                            isProviderSet = true;
                        }

                        break;
                    // Prefix match: any connection type whose full name starts with this namespace
                    // lands here, whatever its class name, and the wrapped connection comes from
                    // EntityConnectionHelper.GetConnection.
                    case var name when name.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"):
                        AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                        innerConnection = EntityConnectionHelper.GetConnection(Connection);
                        if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection.GetType().GetAssemblyCore());
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            isProviderSet = true;
                        }
                        else
                        {
                            // A non-SqlConnection inner connection is matched by exact full name
                            // against three Oracle client types, and each one gives its own
                            // appender provider; any other inner type leaves the flag false.
                            var innerConnectionFullName = innerConnection.GetType().FullName;

                            if (innerConnectionFullName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                isProviderSet = true;
                            }
                            else if (innerConnectionFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                isProviderSet = true;
                            }
                            else if (innerConnectionFullName == "Devart.Data.Oracle.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = Connection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                isProviderSet = true;
                            }
                        }
                        break;
                    case "Effort.Provider.EffortConnection":
                        AssemblyLoader.EffortAssembly = Connection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        isProviderSet = true;
                        break;
                    default:
                        // IsEFCoreInMemory is read only for types that no case names, so a
                        // recognised connection type always wins over it.
                        if (IsEFCoreInMemory)
                        {
                            Provider = ProviderType.EFCoreInMemory;
                            isProviderSet = true;
                        }
                        break;
                }
            }
            else if (ConnectionFactory != null)
            {

                // The factory is called once just to read the connection type. The connection is
                // kept only in this local, and Connection is left null.
                innerConnection = ConnectionFactory();

                // Unlike the Connection path, this one has no CustomProvider step: after the
                // SqlConnection check it goes straight to the switch.
                if (innerConnection.GetType().IsOfTypeName("SqlConnection"))
                {
                    AssemblyLoader.SetSqlServerAssembly(this, innerConnection.GetType().GetAssemblyCore());
                    Provider = ProviderType.SqlServer;
                    isProviderSet = true;
                }

                if (isProviderSet)
                {
                    return;
                }

                // The cases mirror the Connection path but read innerConnection's type. None of
                // them assigns Connection, and the Oracle entity prefix case is not listed here,
                // so such a name falls to default.
                switch (innerConnection.GetType().FullName)
                {

                    case "System.Data.SqlServerCe.SqlCeConnection":
                        AssemblyLoader.SqlServerCeAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SqlServerCompact;
                        isProviderSet = true;
                        break;
                    case "MySql.Data.MySqlClient.MySqlConnection":
                        AssemblyLoader.MySqlAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySql;
                        isProviderSet = true;
                        break;
                    // Here the assembly is stored straight from the connection type, with no check
                    // for the parameter type and no fallback lookup, and the entity connection
                    // names are not listed.
                    case "Devart.Data.MySql.MySqlConnection":
                        AssemblyLoader.MySqlDevArtAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlDevArt;
                        isProviderSet = true;
                        break;
                    case "MySqlConnector.MySqlConnection":
                        AssemblyLoader.MySqlConnectorAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.MySqlConnector;
                        isProviderSet = true;
                        break;
                    case "System.Data.SQLite.SQLiteConnection":
                        AssemblyLoader.SQLiteAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLite;
                        isProviderSet = true;
                        break;
                    case "Microsoft.Data.Sqlite.SqliteConnection":
                        AssemblyLoader.SQLiteMicrosoftAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteMicrosoft;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.SQLite.SQLiteConnection":
                    case var name when name.StartsWith("Devart.Data.SQLite.Entity."):
                        AssemblyLoader.SQLiteDevArtAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.SQLiteDevArt;
                        isProviderSet = true;
                        break;
                    case "Npgsql.NpgsqlConnection":
                        AssemblyLoader.PostgreSqlAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSql;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.PostgreSql.PgSqlConnection":
                        AssemblyLoader.PostgreSqlDevArtAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.PostgreSqlDevArt;
                        isProviderSet = true;
                        break;
                    case "FirebirdSql.Data.FirebirdClient.FbConnection":
                        AssemblyLoader.FirebirdAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Firebird;
                        isProviderSet = true;
                        break;
                    case "Oracle.DataAccess.Client.OracleConnection":
                        AssemblyLoader.OracleAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Oracle;
                        isProviderSet = true;
                        break;
                    case "Oracle.ManagedDataAccess.Client.OracleConnection":
                        AssemblyLoader.OracleManagedAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleManaged;
                        isProviderSet = true;
                        break;
                    case "Devart.Data.Oracle.OracleConnection":
                        AssemblyLoader.OracleDevArtAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.OracleDevArt;
                        isProviderSet = true;
                        break;
                    case "Glimpse.Ado.AlternateType.GlimpseDbConnection":
                        AssemblyLoader.GlimpseAssembly = innerConnection.GetType().GetAssemblyCore();
                        // Each wrapper section declares its own local (innerConnection2, 3 and 4)
                        // because locals declared in any switch section share the scope of the
                        // whole switch block, so reusing one name across sections would not
                        // compile.
                        var innerConnection2 = BulkConnectionHelper.GetConnection(innerConnection);
                        if (innerConnection2.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection2.GetType().GetAssemblyCore());
                            Provider = ProviderType.GlimpseSqlServer;
                            isProviderSet = true;
                        }
                        break;
                    case "StackExchange.Profiling.Data.ProfiledDbConnection":
                        AssemblyLoader.MiniProfilerAssembly = innerConnection.GetType().GetAssemblyCore();
                        // Same unwrapping as on the Connection path, applied to the factory-made
                        // connection; a non-SqlConnection inner type leaves the flag false.
                        var innerConnection3 = global::ConnectionFactory.GetWrappedConnection(innerConnection);
                        if (innerConnection3.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection3.GetType().GetAssemblyCore());
                            Provider = ProviderType.MiniProfilerSqlServer;
                            isProviderSet = true;                            
                        }
                        break;
                    case var name when name.StartsWith_InvariantCulture_Core("HibernatingRhinos.Profiler.Appender"):
                        AssemblyLoader.HibernatingRhinosAssembly = innerConnection.GetType().GetAssemblyCore();
                        // The Oracle matches below compare innerConnection4's full name but store
                        // innerConnection's own assembly as HibernatingRhinosAssembly.
                        var innerConnection4 = EntityConnectionHelper.GetConnection(innerConnection);
                        if (innerConnection4.GetType().IsOfTypeName("SqlConnection"))
                        {
                            AssemblyLoader.SetSqlServerAssembly(this, innerConnection4.GetType().GetAssemblyCore());
                            Provider = ProviderType.HibernatingRhinosAppenderSqlServer;
                            isProviderSet = true;
                        }
                        else
                        {
                            var innerConnectionFullName = innerConnection4.GetType().FullName;

                            if (innerConnectionFullName == "Oracle.DataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = innerConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracle;
                                isProviderSet = true;
                            }
                            else if (innerConnectionFullName == "Oracle.ManagedDataAccess.Client.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = innerConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleManaged;
                                isProviderSet = true;
                            }
                            else if (innerConnectionFullName == "Devart.Data.Oracle.OracleConnection")
                            {
                                AssemblyLoader.HibernatingRhinosAssembly = innerConnection.GetType().GetAssemblyCore();
                                Provider = ProviderType.HibernatingRhinosAppenderOracleDevArt;
                                isProviderSet = true;
                            }
                        }
                        break;
                    case "Effort.Provider.EffortConnection":
                        AssemblyLoader.EffortAssembly = innerConnection.GetType().GetAssemblyCore();
                        Provider = ProviderType.Effort;
                        isProviderSet = true;
                        break;
                    default:
                        // As on the Connection path, an unlisted factory connection type is
                        // accepted only when IsEFCoreInMemory is true.
                        if (IsEFCoreInMemory)
                        {
                            Provider = ProviderType.EFCoreInMemory;
                            isProviderSet = true;
                        }
                        break;
                }
            }

            // Reached when a wrapper hides an unsupported connection, when an unknown type is used
            // without the in-memory store, or when Connection is null and no
            // ConnectionFactory is set.
            if (!isProviderSet)
            {
                // Thrown as a plain Exception, so callers cannot catch this case by a more
                // specific type. Provider keeps the value it had before the call, though wrapper
                // cases may already have stored their assembly on AssemblyLoader.
                throw new Exception("The Provider could not be resolved. You must explicitly set the Provider.");
            }
        }
        #endregion
    }
}
