/*
 * Wraps a LINQ to SQL DataContext that is built from a given connection and mapping source.
 */
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;

internal class BulkDataContext : DataContext
{
    internal BulkDataContext(DbConnection connection, MappingSource mappingSource) : base(connection, mappingSource)
    {
    }
}
