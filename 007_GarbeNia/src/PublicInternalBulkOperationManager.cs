using System;
using System.Collections.Generic;
using System.Data.Entity;
using GarbeNia;
using Z.EntityFramework.Extensions;

/// <summary>
/// Runs one type's pass of an entity operation with an operation typed for that type, when the
/// entities of a call hold several types: the pass gets a new operation of the type, on the same
/// connection and transaction, with the same IncludeGraphOperationBuilder.
/// </summary>
public static class PublicInternalBulkOperationManager
{
    private static EntityBulkOperation<T> Retype<T>(BulkOperation operation, DbContext context) where T : class
    {
        return new EntityBulkOperation<T>(context, x =>
        {
            x.Connection = operation.Connection;
            x.Transaction = operation.Transaction;
            x.IncludeGraphOperationBuilder = operation.IncludeGraphOperationBuilder;
        });
    }

    public static void BulkInsertCast<T>(BulkOperation operation, DbContext context, List<object> list, bool isManager, List<object> entitiesToUpdate, Type type, string typeName) where T : class
    {
        BulkExecutor3.BulkInsert(Retype<T>(operation, context), context, list, isManager, entitiesToUpdate, type, typeName);
    }

    public static void BulkMergeCast<T>(BulkOperation operation, DbContext context, List<object> list, bool isManager, Type type, string typeName) where T : class
    {
        BulkExecutor3.BulkMerge(Retype<T>(operation, context), context, list, isManager, type, typeName);
    }

    public static void BulkUpdateCast<T>(BulkOperation operation, DbContext context, List<object> list, bool isManager, Type type, string typeName) where T : class
    {
        BulkExecutor3.BulkUpdate(Retype<T>(operation, context), context, list, isManager, type, typeName);
    }
}
