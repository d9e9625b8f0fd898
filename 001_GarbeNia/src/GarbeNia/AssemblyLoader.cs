using System;
using System.Linq;
using System.Reflection;

namespace GarbeNia
{
    /// <summary>
    /// Finds the provider and profiler assemblies already loaded in the AppDomain by their simple
    /// name, and keeps each one once found. The connection check of BulkOperation fills the slots
    /// from the connection's own type, so the drivers are reached without a compile-time reference.
    /// </summary>
    internal static class AssemblyLoader
    {
        private static Assembly systemSqlClientAssembly;
        private static Assembly microsoftSqlClientAssembly;

        public static Assembly EffortAssembly;
        public static Assembly FirebirdAssembly;
        public static Assembly GlimpseAssembly;
        public static Assembly HibernatingRhinosAssembly;
        public static Assembly MiniProfilerAssembly;
        public static Assembly MySqlAssembly;
        public static Assembly MySqlConnectorAssembly;
        public static Assembly MySqlDevArtAssembly;
        public static Assembly OracleAssembly;
        public static Assembly OracleDevArtAssembly;
        public static Assembly OracleManagedAssembly;
        public static Assembly PostgreSqlAssembly;
        public static Assembly PostgreSqlDevArtAssembly;
        public static Assembly SQLiteAssembly;
        public static Assembly SQLiteDevArtAssembly;
        public static Assembly SQLiteMicrosoftAssembly;
        public static Assembly SqlServerCeAssembly;

        /// <summary>
        /// Keeps the SqlClient assembly of the operation's connection; Microsoft.Data.SqlClient has
        /// its own slot and marks the operation so that its types are used.
        /// </summary>
        public static void SetSqlServerAssembly(BulkOperation bulkOperation, Assembly assembly)
        {
            if (assembly.GetName().Name == "Microsoft.Data.SqlClient")
            {
                bulkOperation.Context.UseMicrosoftDataSqlClient = true;
                microsoftSqlClientAssembly = assembly;
            }
            else
            {
                systemSqlClientAssembly = assembly;
            }
        }

        public static Assembly GetSqlClientAssembly(BulkOperation bulkOperation)
        {
            if (bulkOperation.Context.UseMicrosoftDataSqlClient)
            {
                return Find(ref microsoftSqlClientAssembly, "Microsoft.Data.SqlClient");
            }
            // On .NET Framework the SqlClient types live in System.Data.
            return Find(ref systemSqlClientAssembly, "System.Data.SqlClient") ?? Find(ref systemSqlClientAssembly, "System.Data");
        }

        public static Assembly GetSqlServerCeAssembly() => Find(ref SqlServerCeAssembly, "System.Data.SqlServerCe");
        public static Assembly GetFirebirdAssembly() => Find(ref FirebirdAssembly, "FirebirdSql.Data.FirebirdClient");
        public static Assembly GetSystemDataSQLiteAssembly() => Find(ref SQLiteAssembly, "System.Data.SQLite");
        public static Assembly GetMicrosoftDataSqliteAssembly() => Find(ref SQLiteMicrosoftAssembly, "Microsoft.Data.Sqlite");
        public static Assembly GetDevartSQLiteAssembly() => Find(ref SQLiteDevArtAssembly, "Devart.Data.SQLite");
        public static Assembly GetNpgsqlAssembly() => Find(ref PostgreSqlAssembly, "Npgsql");
        public static Assembly GetDevartPostgreSqlAssembly() => Find(ref PostgreSqlDevArtAssembly, "Devart.Data.PostgreSql");
        public static Assembly GetOracleDataAccessAssembly() => Find(ref OracleAssembly, "Oracle.DataAccess");
        public static Assembly GetOracleManagedDataAccessAssembly() => Find(ref OracleManagedAssembly, "Oracle.ManagedDataAccess");
        public static Assembly GetDevartOracleAssembly() => Find(ref OracleDevArtAssembly, "Devart.Data.Oracle");
        public static Assembly GetMySqlDataAssembly() => Find(ref MySqlAssembly, "MySql.Data");
        public static Assembly GetDevartMySqlAssembly() => Find(ref MySqlDevArtAssembly, "Devart.Data.MySql");
        public static Assembly GetMySqlConnectorAssembly() => Find(ref MySqlConnectorAssembly, "MySqlConnector");
        public static Assembly GetGlimpseAssembly() => Find(ref GlimpseAssembly, "Glimpse.Ado");
        public static Assembly GetHibernatingRhinosAssembly() => Find(ref HibernatingRhinosAssembly, "HibernatingRhinos.Profiler.Appender");

        /// <summary>A miss is not kept, so the next call looks again.</summary>
        private static Assembly Find(ref Assembly slot, string name)
        {
            if (slot == null)
            {
                slot = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name);
            }
            return slot;
        }
    }
}
