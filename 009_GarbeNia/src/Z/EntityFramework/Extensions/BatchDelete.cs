using System.Collections.Generic;
using System.Linq;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Deletes the rows a query selects, in one statement a batch, through the bulk operation of the
    /// query's context (DeleteFromQuery).
    /// </summary>
    public class BatchDelete
    {
        public BatchDelete()
        {
            BatchSize = 4000;
        }

        /// <summary>Gets or sets the number of rows each statement deletes at most.</summary>
        public int BatchSize { get; set; }

        /// <summary>Gets or sets the delay in milliseconds between two statements.</summary>
        public int BatchDelayInterval { get; set; }

        /// <summary>Gets or sets the operation whose settings the delete takes (timeout, log, events).</summary>
        public BulkOperation Query { get; set; }

        /// <summary>Deletes the rows of the query and returns their number.</summary>
        public int Execute<T>(IQueryable<T> query) where T : class
        {
            using (EntityBulkOperation<T> operation = query.CreateQueryBulkOperation(Query))
            {
                operation.BatchSize = BatchSize;
                operation.BatchDelayInterval = BatchDelayInterval;

                // The rows are matched on the key of the entity's root type, the columns the
                // key-only projection of the query returns.
                var entityModel = operation.Context2.GetModel().ConceptualModel.EntityTypes.Find(item => item.Name == operation.EntityType.Name);
                while (entityModel.BaseType != null)
                {
                    entityModel = entityModel.BaseType;
                }
                List<string> keyNames = entityModel.Properties.Where(x => x.IsPrimaryKey).Select(x => x.Name).ToList();

                return operation.DeleteFromQuery(query, query.OrderByNames(keyNames));
            }
        }
    }
}
