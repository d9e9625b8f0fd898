/*
 * Turns a bulk operation over an untyped list of objects into one typed for an entity type T. Each
 * of the three Cast methods throws if the untyped operation's IsBulkOperation flag is set.
 * Otherwise it builds a new BulkOperation<T>, copies the configuration and four more settings onto
 * it, and passes the list to the matching BulkWriteHelper routine. CreateAction lets a callback
 * written for the non-generic operation type be used where a callback for EntityBulkOperation<T>
 * is expected.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;

namespace Z.EntityFramework.Extensions
{
    // IMPORTANT: Don't make is sealed because it will prevent developer from adding new methods.
    public class PublicInternalBulkOperationManager
    {
        public static void BulkInsertCast<T>(GarbeNia.BulkOperation<object> @this, DbContext context,
            List<object> list, bool isManager, List<object> entitiesToUpdate = null, Type type = null, string typeName = null) where T : class
        {
            // The check runs before the typed operation is built, so when it throws nothing
            // reaches BulkWriteHelper.
            if (@this.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListIncludeGraphOnlyMessage);
            }

            var bulk = new GarbeNia.BulkOperation<T>();
            @this.CopyConfigurationTo(bulk);
            // These four settings are assigned one by one after CopyConfigurationTo, so they match
            // the source whatever that call copies.
            bulk.UseSchemaCache = @this.UseSchemaCache;
            bulk.IsStreaming = @this.IsStreaming;
            bulk.IsBatchMode = @this.IsBatchMode;
            bulk.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
            // The list's Capacity, not its Count, goes to ToOptimizedList. Any entitiesToUpdate,
            // type and typeName arguments pass through unchanged.
            BulkWriteHelper.BulkInsertRecords<T>(bulk, context, ObjectExtensions.ToOptimizedList<object>(list, list.Capacity), isManager,
                entitiesToUpdate, type, typeName);
        }

        public static void BulkMergeCast<T>(GarbeNia.BulkOperation<object> @this, DbContext context,
            List<object> list, bool isManager, Type type = null, string typeName = null) where T : class
        {
            if (@this.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListIncludeGraphOnlyMessage);
            }

            var bulk = new GarbeNia.BulkOperation<T>();
            @this.CopyConfigurationTo(bulk);
            bulk.UseSchemaCache = @this.UseSchemaCache;
            bulk.IsStreaming = @this.IsStreaming;
            bulk.IsBatchMode = @this.IsBatchMode;
            bulk.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
            // Merge follows the same steps as insert but takes no entitiesToUpdate argument.
            BulkWriteHelper.BulkMergeRecords<T>(bulk, context, ObjectExtensions.ToOptimizedList<object>(list, list.Capacity), isManager, type, typeName);
        }

        public static void BulkUpdateCast<T>(GarbeNia.BulkOperation<object> @this, DbContext context,
            List<object> list, bool isManager, Type type = null, string typeName = null) where T : class
        {
            if (@this.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListIncludeGraphOnlyMessage);
            }

            var bulk = new GarbeNia.BulkOperation<T>();
            @this.CopyConfigurationTo(bulk);
            bulk.UseSchemaCache = @this.UseSchemaCache;
            bulk.IsStreaming = @this.IsStreaming;
            bulk.IsBatchMode = @this.IsBatchMode;
            bulk.IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder;
            BulkWriteHelper.BulkUpdateRecords<T>(bulk, context, ObjectExtensions.ToOptimizedList<object>(list, list.Capacity), isManager, type, typeName);
        }

        public static Action<EntityBulkOperation<T>> CreateAction<T>(Action<GarbeNia.BulkOperation> action) where T : class
        {
            // The lambda passes the typed operation to the untyped callback, which compiles only
            // because EntityBulkOperation<T> converts to GarbeNia.BulkOperation.
            return i => action(i);
        }
    }
}
