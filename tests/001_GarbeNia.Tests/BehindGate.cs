using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace GarbeNia.Tests
{
    /// <summary>
    /// Runs a job the way the EF Core layer does for one entity type (BulkOperationDispatcher:
    /// Prepare, then the context's connection), then the engine behind the licence gate:
    /// PrepareExecution and ExecuteBulk, the two halves BulkOperation.Execute runs around the gate.
    /// </summary>
    internal static class BehindGate
    {
        internal static BulkOperation<T> Run<T>(DbContext context, IEnumerable<T> entities, BulkOperationActionType action, Action<BulkOperation<T>> options = null) where T : class
        {
            var list = entities.Cast<object>().ToList();
            var operation = new BulkOperation<T>();
            operation.OriginalContext = context;
            options?.Invoke(operation);

            var entityType = BulkOperationExtensions2.ResolveEntityType<T>(context, list);
            BulkOperationExtensions2.Prepare(operation, context, entityType, list, action);

            using (var scope = new OpenedConnectionScope(context))
            {
                operation.Connection = scope.connection;
                operation.ActionType = action;
                if (operation.PrepareExecution())
                {
                    operation.ExecuteBulk();
                }
            }

            return operation;
        }
    }
}
