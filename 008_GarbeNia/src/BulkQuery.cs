/*
 * Wraps a caller-supplied database connection and mapping source in a LINQ to SQL DataContext.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.Common;
using System.Data.SqlClient;

internal class BulkQuery : DataContext
{
    /// <summary>
    /// Passes both arguments unchanged to the DataContext base constructor.
    /// </summary>
    internal BulkQuery(DbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
    {
    }
}
