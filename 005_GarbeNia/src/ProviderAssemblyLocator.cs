/*
 * Finds ADO.NET provider assemblies among those already loaded into the current AppDomain and
 * caches each in a static field. Each getter matches AppDomain.CurrentDomain.GetAssemblies by
 * simple assembly name. A null result is not cached, so the scan repeats on later calls until the
 * assembly appears. SQL client resolution works in two steps: RegisterProviderAssembly lets a
 * BulkOperation supply the assembly and flags its Context, and GetSqlClientAssembly uses that
 * context to choose between the Microsoft and System clients. None of these methods loads an
 * assembly; they only search what is already loaded.
 */
using System;
using System.Linq;
using System.Reflection;
using GarbeNia;

class ProviderAssemblyLocator
    {
        /// <summary>
        /// Private caches for the two SQL client kinds; only RegisterProviderAssembly and
        /// GetSqlClientAssembly set them.
        /// </summary>
        private static Assembly microsoftSqlClientAssembly;
        private static Assembly systemSqlClientAssembly;

        /// <summary>
        /// Public caches, each filled lazily by its matching getter. Because they are public, other
        /// code can also assign them, and the getter then returns that value without scanning.
        /// </summary>
        public static Assembly SystemDataSQLiteAssembly;
        public static Assembly MicrosoftDataSQLiteAssembly;
        public static Assembly DevartDataSQLiteAssembly;
        public static Assembly MySqlDataAssembly;
        public static Assembly DevartDataMySqlAssembly;
        public static Assembly MySqlConnectorAssembly;
        public static Assembly SqlServerCeAssembly;
        public static Assembly GlimpseAdoAssembly;
        public static Assembly MiniProfilerSharedAssembly;
        public static Assembly HibernatingRhinosAppenderAssembly;
        public static Assembly NpgsqlAssembly;
        public static Assembly DevartDataPostgreSqlAssembly;
        public static Assembly OracleDataAccessAssembly;
        /// <summary>
        /// GetOracleDataAccessAssembly fills and returns this field.
        /// </summary>
        public static Assembly OracleDataAccessAssembly2;
        public static Assembly OracleManagedDataAccessAssembly;
        public static Assembly DevartDataOracleAssembly;
        public static Assembly FirebirdClientAssembly;

        /// <summary>
        /// Marks the context as having a registered provider. An assembly named
        /// Microsoft.Data.SqlClient also sets IsMicrosoftSqlClient, while an assembly with any
        /// other name is stored as the System client. Each cache keeps the first assembly
        /// registered, so later registrations of the same kind change only the context flags.
        /// </summary>
        public static void RegisterProviderAssembly(BulkOperation bulk, Assembly assamblyBase)
        {
            bulk.Context.IsProviderAssemblyRegistered = true;
            if (assamblyBase.GetName().Name == "Microsoft.Data.SqlClient")
            {
                bulk.Context.IsMicrosoftSqlClient = true;
                if (microsoftSqlClientAssembly == null)
                {
                    microsoftSqlClientAssembly = assamblyBase;
                }
            }
            else if (systemSqlClientAssembly == null)
            {
                systemSqlClientAssembly = assamblyBase;
            }
        }

        public static Assembly GetSqlClientAssembly(BulkOperation bulk)
        {
            // Branches on the context's answer for this bulk operation, which
            // RegisterProviderAssembly may have influenced through IsMicrosoftSqlClient.
            if (bulk.Context.UsesMicrosoftSqlClient(bulk))
            {
                if (microsoftSqlClientAssembly == null)
                {
                    // Reached only when nothing of this kind was registered. It returns null if
                    // the Microsoft client is not loaded, and SingleOrDefault throws if two loaded
                    // assemblies share the name.
                    microsoftSqlClientAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Microsoft.Data.SqlClient");

                }
                return microsoftSqlClientAssembly;
            }
            else
            {
                if (systemSqlClientAssembly == null)
                {
                    // A registered assembly is returned as is, even when its name is neither of
                    // the two searched here.
                    systemSqlClientAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data.SqlClient");
                    if (systemSqlClientAssembly == null)
                    {
                        // On .NET Framework the System.Data.SqlClient types live inside
                        // System.Data, so this covers runtimes without a separate
                        // System.Data.SqlClient assembly.
                        systemSqlClientAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data");
                    }
                }
                return systemSqlClientAssembly;
            }
        }

        public static Assembly GetFirebirdClientAssembly()
        {
            if (FirebirdClientAssembly == null)
            {
                // Example: a first call made before the client is loaded returns null and leaves
                // the field null. A call made after loading finds the assembly, and every later
                // call returns the cached value without scanning.
                FirebirdClientAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "FirebirdSql.Data.FirebirdClient");
            }
            return FirebirdClientAssembly;
        }

        public static Assembly GetSQLiteAssembly()
        {
            if (SystemDataSQLiteAssembly == null)
            {
                // The string comparison is exact and case-sensitive, so only an assembly whose
                // simple name is exactly this one matches.
                SystemDataSQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data.SQLite");
            }
            return SystemDataSQLiteAssembly;
        }

        public static Assembly GetMicrosoftDataSQLiteAssembly()
        {
            if (MicrosoftDataSQLiteAssembly == null)
            {
                MicrosoftDataSQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Microsoft.Data.SQLite");
            }
            return MicrosoftDataSQLiteAssembly;
        }

        public static Assembly GetDevartDataSQLiteAssembly()
        {
            if (DevartDataSQLiteAssembly == null)
            {
                // Kept separate from the other two SQLite getters, so callers can probe each
                // provider independently and get null for any that is absent.
                DevartDataSQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.SQLite");
            }
            return DevartDataSQLiteAssembly;
        }

        public static Assembly GetMySqlDataAssembly()
        {
            if (MySqlDataAssembly == null)
            {
                // Two MySQL-related getters exist; each searches only its own name, and both may
                // return non-null when both assemblies are loaded.
                MySqlDataAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "MySql.Data");
            }
            return MySqlDataAssembly;
        }

        public static Assembly GetDevartDataMySqlAssembly()
        {
            if (DevartDataMySqlAssembly == null)
            {
                DevartDataMySqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.MySql");
            }
            return DevartDataMySqlAssembly;
        }

        public static Assembly GetMySqlConnectorAssembly()
        {
            if (MySqlConnectorAssembly == null)
            {
                MySqlConnectorAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "MySqlConnector");
            }
            return MySqlConnectorAssembly;
        }

        public static Assembly GetSqlServerCeAssembly()
        {
            if (SqlServerCeAssembly == null)
            {
                // Like the other SingleOrDefault getters, this throws rather than choosing when
                // more than one loaded assembly carries the name.
                SqlServerCeAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data.SqlServerCe");
            }
            return SqlServerCeAssembly;
        }

        public static Assembly GetGlimpseAdoAssembly()
        {
            if (GlimpseAdoAssembly == null)
            {
                // This and the next two getters find profiling assemblies rather than database
                // providers, using the same cache-on-success pattern.
                GlimpseAdoAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Glimpse.Ado");
            }
            return GlimpseAdoAssembly;
        }

        public static Assembly GetMiniProfilerSharedAssembly()
        {
            if (MiniProfilerSharedAssembly == null)
            {
                MiniProfilerSharedAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "MiniProfiler.Shared");
            }
            return MiniProfilerSharedAssembly;
        }
        public static Assembly GetHibernatingRhinosAssembly()
        {
            if (HibernatingRhinosAppenderAssembly == null)
            {
                HibernatingRhinosAppenderAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "HibernatingRhinos.Profiler.Appender");
            }
            return HibernatingRhinosAppenderAssembly;
        }

        public static Assembly GetNpgsqlAssembly()
        {
            if (NpgsqlAssembly == null)
            {
                // The match is on the simple name only, so any loaded version of the assembly is
                // accepted.
                NpgsqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Npgsql");
            }
            return NpgsqlAssembly;
        }
        public static Assembly GetDevartDataPostgreSqlAssembly()
        {
            if (DevartDataPostgreSqlAssembly == null)
            {
                DevartDataPostgreSqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.PostgreSql");
            }
            return DevartDataPostgreSqlAssembly;
        }

        public static Assembly GetOracleDataAccessAssembly()
        {
            if (OracleDataAccessAssembly2 == null)
            {
                // FirstOrDefault, unlike most getters here, returns the first of several loaded
                // assemblies with this name instead of throwing.
                OracleDataAccessAssembly2 = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(i => i.GetName().Name == "Oracle.DataAccess");
            }
            return OracleDataAccessAssembly2;
        }

        public static Assembly GetOracleManagedDataAccessAssembly()
        {
            if (OracleManagedDataAccessAssembly == null)
            {
                // Also uses FirstOrDefault, so duplicate loads of this assembly are tolerated and
                // the one enumerated first wins.
                OracleManagedDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(i => i.GetName().Name == "Oracle.ManagedDataAccess");
            }
            return OracleManagedDataAccessAssembly;
        }

        public static Assembly GetDevartDataOracleAssembly()
        {
            if (DevartDataOracleAssembly == null)
            {
                // Back to SingleOrDefault: a duplicate load of this name throws on every call
                // until one is found alone.
                DevartDataOracleAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.Oracle");
            }
            return DevartDataOracleAssembly;
        }


    }
