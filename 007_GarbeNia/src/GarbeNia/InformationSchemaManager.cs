using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;

using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;


namespace GarbeNia
{
    /// <summary>
    /// Manager to handle the table information schema.
    /// </summary>
    public class InformationSchemaManager
    {
        /// <summary>
        /// Keyed by table name; shared by every caller in the process.
        /// </summary>
        internal static ConcurrentDictionary<string, Table> TableCache = new ConcurrentDictionary<string, Table>();

        /// <summary>
        /// Clear the cache that contain the table information schema. This will force a recalculation the next time an Entity Framework Extensions operation using a SQL Server provider is executed.
        /// </summary>
        public static void ClearInformationSchemaTable()
        {
            // Swaps in a new dictionary rather than clearing, so readers holding the old reference
            // still see a complete cache.
            TableCache = new ConcurrentDictionary<string, Table>();
        }

        /// <summary>
        /// Get the database table information schema.
        /// </summary>
        /// <param name="connection">The database connection to use.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        public static Table GetTable(DbConnection connection, string tableName)
        {
            // Only a connection this method opened is closed again, leaving a caller's open
            // connection as it was.
            var needCloseConnection = connection.State != ConnectionState.Open;
            if (needCloseConnection)
            {
                connection.Open();
            }

            var func = new BulkOperation(connection);
            func.DestinationTableName = tableName;
            var tableSchema = func.GetTable();

            // If GetTable throws, a connection opened here stays open.
            if (needCloseConnection)
            {
                connection.Close();
            }

            return tableSchema;
        }
    }
}
