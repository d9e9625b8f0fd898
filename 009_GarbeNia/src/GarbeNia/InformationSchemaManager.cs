using System.Collections.Concurrent;
using GarbeNia.Internal.InformationSchema;

namespace GarbeNia
{
    /// <summary>
    /// The tables read from the database's information schema, cached by table name for the process.
    /// </summary>
    public class InformationSchemaManager
    {
        internal static ConcurrentDictionary<string, Table> TableCache = new ConcurrentDictionary<string, Table>();

        /// <summary>
        /// Forgets every cached table, so the next operation on each reads its schema again.
        /// </summary>
        public static void ClearInformationSchemaTable()
        {
            TableCache = new ConcurrentDictionary<string, Table>();
        }
    }
}
