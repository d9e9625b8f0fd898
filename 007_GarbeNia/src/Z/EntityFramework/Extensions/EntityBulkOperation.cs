/*
 * Creates a bulk operation that runs on a given database connection and ignores mapping errors.
 */
using GarbeNia;
using System.Data.Common;

namespace Z.EntityFramework.Extensions
{
    public class EntityBulkOperation : BulkOperation
    {
        internal EntityBulkOperation(DbConnection connection)
        {
            Connection2 = connection;
            IgnoreMappingErrors = true;
        }
    }
}
