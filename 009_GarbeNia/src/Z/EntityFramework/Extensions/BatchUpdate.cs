using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using GarbeNia;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Updates the rows a query selects with the values of an expression, through the bulk
    /// operation of the query's context (UpdateFromQuery).
    /// </summary>
    public class BatchUpdate
    {
        public BatchUpdate()
        {
            BatchSize = 4000;
        }

        /// <summary>Gets or sets the number of rows each statement updates at most.</summary>
        public int BatchSize { get; set; }

        /// <summary>Gets or sets the operation whose settings the update takes (timeout, log, events).</summary>
        public BulkOperation BulkOperation { get; set; }

        /// <summary>Updates the rows of the query with the values the expression assigns and returns their number.</summary>
        public int Execute<T>(IQueryable<T> query, Expression<Func<T, T>> updateFactory) where T : class
        {
            using (EntityBulkOperation<T> operation = query.CreateQueryBulkOperation(BulkOperation))
            {
                operation.BatchSize = BatchSize;

                var entityModel = operation.Context2.GetModel().ConceptualModel.EntityTypes.Find(item => item.Name == operation.EntityType.Name);
                while (entityModel.BaseType != null)
                {
                    entityModel = entityModel.BaseType;
                }
                List<string> keyNames = entityModel.Properties.Where(x => x.IsPrimaryKey).Select(x => x.Name).ToList();

                return operation.UpdateFromQuery(query, query.OrderByNames(keyNames), updateFactory);
            }
        }
    }
}
