using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Linq;

using GarbeNia.Internal;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// Information table from a database schema such as columns, constraints, relational constraints, ...
    /// </summary>
    public class InformationSchemaManager
    {
        #region Variables (Internal Set, NotMapped)
        /// <summary>
        /// Shared by every caller in the process; the concurrent dictionary lets threads read and
        /// add entries without extra locking.
        /// </summary>
        internal static ConcurrentDictionary<string, Table> TableCache = new ConcurrentDictionary<string, Table>();
        #endregion

        #region GetTable (InformationSchema)
        /// <summary>
        /// Get the table metadata from a tableName
        /// </summary>
        /// <param name="connection">The database connection.</param>
        /// <param name="tableName">Name of the table.</param>
        /// <returns>Return the table metadata</returns>
        public static Table GetTable(DbConnection connection, string tableName)
        {
            // A connection the caller already opened is left open; only one opened here is closed
            // again, so the caller's state is restored.
            bool isClose = connection.State != ConnectionState.Open;

            if (isClose)
                connection.Open();

            var operation = new BulkOperation(connection)
            {
                DestinationTableName = tableName
            };

            // If this throws, a connection opened above is not closed, because no try/finally
            // surrounds the lookup.
            var table = operation.InformationSchemaLocalizeTable();

            if (isClose)
                connection.Close();

            return table;
        }

        /// <summary>
        /// Clear the information_schema table
        /// </summary>
        public static void ClearInformationSchemaTable()
        {
            // Replaces the dictionary rather than clearing it, so a thread still holding the old
            // instance finishes against it undisturbed.
            TableCache = new ConcurrentDictionary<string, Table>();
        }
        #endregion
    }
}
