using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Runs an operation again as BulkOperation&lt;TEntity&gt; when the entity type's CLR type is
    /// not the T the caller used (an IncludeGraph builder must see the real type). The new
    /// operation starts with every setting of the one given.
    /// </summary>
    internal static class PublicInternalBulkOperationManager
    {
        private static readonly FieldInfo[] settingFields = typeof(BulkOperation).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>Turns an action on the untyped operation into one on BulkOperation&lt;T&gt;.</summary>
        public static Action<BulkOperation<T>> CreateAction<T>(Action<BulkOperation> action) where T : class
        {
            return operation => action(operation);
        }

        public static List<BulkOperation> BulkInsertCast<TEntity>(BulkOperation options, DbContext context, IEnumerable<object> list) where TEntity : class
        {
            return BulkOperationDispatcher.BulkInsert<TEntity>(context, FindEntityType<TEntity>(context), list, CopySettings<TEntity>(options));
        }

        public static List<BulkOperation> BulkInsertCastWithSavingSelector<TEntity, T>(BulkOperation options, DbContext context, IEntityType entityType, IEnumerable<object> list, SavingSelector savingSelector, bool forceSpecificTypeMapping) where TEntity : class where T : class
        {
            return BulkOperationDispatcher.BulkInsert<TEntity>(context, entityType, list, CopySettings<TEntity>(options), savingSelector, forceSpecificTypeMapping);
        }

        public static List<BulkOperation> BulkMergeCast<TEntity>(BulkOperation options, DbContext context, IEnumerable<object> list) where TEntity : class
        {
            return BulkOperationDispatcher.BulkMerge<TEntity>(context, FindEntityType<TEntity>(context), list, CopySettings<TEntity>(options));
        }

        public static List<BulkOperation> BulkMergeCastWithSavingSelector<TEntity, T>(BulkOperation options, DbContext context, IEntityType entityType, IEnumerable<object> list, SavingSelector savingSelector, bool forceSpecificTypeMapping) where TEntity : class where T : class
        {
            return BulkOperationDispatcher.BulkMerge<TEntity>(context, entityType, list, CopySettings<TEntity>(options), savingSelector, forceSpecificTypeMapping);
        }

        public static List<BulkOperation> BulkUpdateCast<TEntity>(BulkOperation options, DbContext context, IEnumerable<object> list) where TEntity : class
        {
            return BulkOperationDispatcher.BulkUpdate<TEntity>(context, FindEntityType<TEntity>(context), list, CopySettings<TEntity>(options));
        }

        public static List<BulkOperation> BulkUpdateCastWithSavingSelector<TEntity, T>(BulkOperation options, DbContext context, IEntityType entityType, IEnumerable<object> list, SavingSelector savingSelector, bool forceSpecificTypeMapping) where TEntity : class where T : class
        {
            return BulkOperationDispatcher.BulkUpdate<TEntity>(context, entityType, list, CopySettings<TEntity>(options), savingSelector, forceSpecificTypeMapping);
        }

        private static IEntityType FindEntityType<TEntity>(DbContext context) where TEntity : class
        {
            return context.Model.FindEntityType(typeof(TEntity)) ?? throw new Exception("Oops! The " + typeof(TEntity).Name + " has not been found in the context.");
        }

        /// <summary>
        /// Copies the settings the untyped operation holds onto the typed one (the typed column
        /// mappings of BulkOperation&lt;T&gt; are not carried over); the saving selector and the
        /// source stay those of the new run.
        /// </summary>
        private static Action<BulkOperation<TEntity>> CopySettings<TEntity>(BulkOperation options) where TEntity : class
        {
            return operation =>
            {
                var savingSelector = operation.SavingSelector;
                foreach (var field in settingFields)
                {
                    field.SetValue(operation, field.GetValue(options));
                }

                operation.SavingSelector = savingSelector;
                operation.DataSource = null;
            };
        }
    }
}
