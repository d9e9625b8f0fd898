/*
 * Extension helpers for Entity Framework Core bulk operations. ExecuteInBatches splits an entity
 * sequence into chunks of the operation's StreamSize and passes each chunk to ExecuteBatch, which
 * calls the staging-table insert hook, then the supplied bulk function, then the bulk-copy hook.
 * ValidateQueryFilters checks the Include/Exclude query filter options against the action type and
 * then calls ApplyQueryFilter. ApplyQueryFilter turns the filter query into SQL text, stores it in
 * the staging table filter formula for that action, and registers one binder per command
 * parameter. The remaining members are small helpers for collections, transactions, table
 * mappings, complex-type property paths and cancellation tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using GarbeNia;
using Z.EntityFramework.Extensions;

internal static partial class BulkOperationExtensions2
{
    /// <summary>
    /// Builds one delegate that runs action and then action2 on the same argument. Either one may
    /// be null, in which case it is skipped, so combining null with null gives a delegate that does
    /// nothing.
    /// </summary>
    internal static Action<T> CombineActions<T>(this Action<T> action, Action<T> action2) where T : class
    {
        return x => { action?.Invoke(x); action2?.Invoke(x); };
    }

    // Call method in batch by Stream Size to prevent ORA-01795/Impossible de charger
    internal static void ExecuteInBatches<TEntity>(this DbContext context, IEnumerable<object> entities, BulkOperation<TEntity> bulkOperation, Action<BulkOperation<TEntity>> action, Func<DbContext, IEnumerable<object>, BulkOperation<TEntity>, Action<BulkOperation<TEntity>>, List<BulkOperation>> myFunction, Action<DbContext, object> onBeforeStagingTableBulkInsert, Action<DbContext, object> onBeforeStagingTableBulkCopy, bool ignoreUnmappedProperty = false)
        where TEntity : class
    {
        // One buffer is reused for every chunk and cleared after each flush, so myFunction must
        // not keep a reference to the list once it returns.
        List<object> workingEntities = new List<object>();

        foreach ((object item, int index) in entities.Select((item, index) => (item, index)))
        {
            workingEntities.Add(item);

            // StreamSize must be positive, because zero makes the modulo throw
            // DivideByZeroException. For example, with five entities and a StreamSize of 2, the
            // buffer is flushed after indexes 1 and 3, giving chunks of 2 and 2.
            int modCount = (index + 1) % bulkOperation.StreamSize;
            if (modCount == 0)
            {
                context.ExecuteBatch(workingEntities, bulkOperation, action, myFunction, onBeforeStagingTableBulkInsert, onBeforeStagingTableBulkCopy, ignoreUnmappedProperty);
                workingEntities.Clear();
            }
        }

        // Flushes the leftover chunk, which is the fifth entity in the example above. An empty
        // input sends no batch at all.
        if (workingEntities.Count > 0)
        {
            context.ExecuteBatch(workingEntities, bulkOperation, action, myFunction, onBeforeStagingTableBulkInsert, onBeforeStagingTableBulkCopy, ignoreUnmappedProperty);
        }
    }

    internal static void ExecuteBatch<TEntity>(this DbContext context, IEnumerable<object> entities, BulkOperation<TEntity> bulkOperation, Action<BulkOperation<TEntity>> action, Func<DbContext, IEnumerable<object>, BulkOperation<TEntity>, Action<BulkOperation<TEntity>>, List<BulkOperation>> myFunction, Action<DbContext, object> onBeforeStagingTableBulkInsert, Action<DbContext, object> onBeforeStagingTableBulkCopy, bool ignoreUnmappedProperty = false)
        where TEntity : class
    {
        BatchState<TEntity> batchState = new BatchState<TEntity>();
        batchState.PostAction = action;
        Action<BulkOperation<TEntity>> bulkOperationAction = batchState.PostAction;

        if (ignoreUnmappedProperty)
        {
            // When every item is already a TEntity, the sequence is cast and the method calls
            // itself once with ignoreUnmappedProperty set to false, so the recursion always ends
            // after one level.
            if (entities.All(x => x is TEntity))
            {
                ExecuteBatch(context, entities.Cast<TEntity>(), bulkOperation, bulkOperationAction, myFunction, onBeforeStagingTableBulkInsert, onBeforeStagingTableBulkCopy, false);
                return;
            }
            else
            {
                bulkOperationAction = batchState.InvokePostAction;
                // Mixed item types take this path, which uses the batch state's InvokePostAction
                // as the action and sets insert order preservation for BulkSynchronize before
                // recursing.
                bulkOperation.BulkSynchronizePreserveInsertOrder = true;
                ExecuteBatch(context, entities, bulkOperation, bulkOperationAction, myFunction, onBeforeStagingTableBulkInsert, onBeforeStagingTableBulkCopy, false);
                return;
            }
        }

        // The hooks bracket the bulk call. The insert hook runs before myFunction, and the copy
        // hook runs only after myFunction returns without throwing.
        onBeforeStagingTableBulkInsert?.Invoke(context, entities);

        myFunction(context, entities, bulkOperation, bulkOperationAction);

        onBeforeStagingTableBulkCopy?.Invoke(context, entities);
    }

    public static void ValidateQueryFilters<TEntity>(this BulkOperation<TEntity> bulkOperation, DbContext context, IEnumerable<object> entities, IEntityType entityType, BulkOperationActionType bulkOperationActionType) where TEntity : class
    {
        // The checks run in this order: no filter means there is nothing to do; both filters at
        // once throw; Synchronize throws; and a staging filter formula the user already set for
        // the same action throws, because ApplyQueryFilter would overwrite it.
        if (bulkOperation.IncludeQueryFilter == null && bulkOperation.ExcludeQueryFilter == null)
        {
            return;
        }
        else if (bulkOperation.IncludeQueryFilter != null && bulkOperation.ExcludeQueryFilter != null)
        {
            throw new Exception($"Oops! The Query Filer cannot contains an 'Include' and 'Exclude' filter at the same type.");
        }
        else if (bulkOperationActionType == BulkOperationActionType.Synchronize)
        {
            throw new Exception($"Oops! The Query Filer is not supported for the 'BulkSynchronize' method.");
        }
        else if (bulkOperationActionType == BulkOperationActionType.Insert && !string.IsNullOrEmpty(bulkOperation.InsertStagingTableFilterFormula) ||
            bulkOperationActionType == BulkOperationActionType.Delete && !string.IsNullOrEmpty(bulkOperation.DeleteStagingTableFilterFormula) ||
            bulkOperationActionType == BulkOperationActionType.Update && !string.IsNullOrEmpty(bulkOperation.UpdateStagingTableFilterFormula) ||
            bulkOperationActionType == BulkOperationActionType.Merge && !string.IsNullOrEmpty(bulkOperation.MergeStagingTableFilterFormula))
        {
            throw new Exception($"Oops! The Query Filer is not compatible with options like '[Action]StagingTableFilterFormula'.");
        }

        ApplyQueryFilter(bulkOperation, context, entities, entityType, bulkOperationActionType);
    }

    public static void ApplyQueryFilter<TEntity>(BulkOperation<TEntity> bulkOperation, DbContext context, IEnumerable<object> entities, IEntityType entityType, BulkOperationActionType bulkOperationActionType) where TEntity : class
    {
        DbContextHolder<TEntity> contextHolder = new DbContextHolder<TEntity>();
        contextHolder.Context = context;

        // Only the first entity is used. It is the argument passed to the compiled filter
        // expression that produces the query.
        TEntity item = entities.FirstOrDefault() as TEntity;
        if (item is null)
        {
            throw new Exception("NEED TEXT");
        }

        bulkOperation.UsesQueryFilter = true;
        bulkOperation.StagingTableFilterFormulaParameters = new List<Func<System.Data.Common.DbCommand, string, string>>();

        var entityTypeInfo = entityType.ToZInfo();
        _ = entityTypeInfo.PropertiesWithDerivedFalse;

        // Exactly one filter is set at this point, because ValidateQueryFilters rejects having
        // neither or both.
        var dynamicQueryFilter = bulkOperation.IncludeQueryFilter ?? bulkOperation.ExcludeQueryFilter;
        var propNameAndValueList = new List<(string, string)>();
        var queryable = (IQueryable<TEntity>)dynamicQueryFilter.Compile().DynamicInvoke(item);

        List<string> queryFilterPkList = new List<string>();
        IQueryable data;
        if (!string.IsNullOrEmpty(bulkOperation.QueryFilterPrimaryKeyAndFormula))
        {
            // In this branch, ApplyPrimaryKeyFilter fills propNameAndValueList but its return
            // value is discarded. The query is rebuilt from the distinct primary key column names
            // instead.
            QueryExtensions.ApplyPrimaryKeyFilter(queryable, bulkOperation, propNameAndValueList, entityTypeInfo);
            queryFilterPkList = entityTypeInfo.PropertiesWithDerivedFalse.Where(x => x.IsPrimaryKey()).Select(x => x.ToZInfo().GetColumnName(entityTypeInfo)).Distinct().ToList();
            data = QueryExtensions.CreateQueryFilterQuery(queryable, bulkOperation, queryFilterPkList, null, default);
        }
        else
        {
            data = QueryExtensions.ApplyPrimaryKeyFilter(queryable, bulkOperation, propNameAndValueList, entityTypeInfo);
        }

        string pkListStr = "";
        // A single pair produces one join condition. Several pairs are joined with a newline and
        // AND. For example, the pairs Id and Code give "StagingTable.[Id] = QueryFilter.[Id]"
        // followed by a newline and "AND StagingTable.[Code] = QueryFilter.[Code]".
        if (propNameAndValueList.Count == 1 && (!string.IsNullOrEmpty(bulkOperation.QueryFilterPrimaryKeyAndFormula) || queryFilterPkList.Count <= 1))
        {
            string sql = String.Concat($"StagingTable.[", propNameAndValueList[0].Item1, "] = QueryFilter.[", propNameAndValueList[0].Item1, "]");
            pkListStr = sql;
        }
        else
        {
            pkListStr = string.Join(Environment.NewLine + "AND ", propNameAndValueList.Select(x => $"StagingTable.[{x.Item1}] = QueryFilter.[{x.Item1}]"));
        }

        IRelationalCommand command = data.GetRelationalCommand(out var relationalQueryContext);
        string sqlSelect = command.CommandText;

        // An Include filter uses FilteredSqlTemplate and an Exclude filter uses ExistsTemplate.
        // Both templates receive the generated SELECT text and the key join conditions in their
        // placeholders.
        string sqlFormula = (bulkOperation.IncludeQueryFilter != null ? FilteredSqlTemplate : ExistsTemplate)
            .Replace("{Select}", sqlSelect)
            .Replace("{PrimaryKeys}", pkListStr);

        // Every parameter of the generated command must have a value in the query context, because
        // each one is bound later through StagingTableFilterFormulaParameters when the staging
        // command runs.
        foreach (IRelationalParameter parameter in command.Parameters)
        {
            ParameterNameResolver<TEntity> resolver = new ParameterNameResolver<TEntity>();
            resolver.Holder = contextHolder;
            resolver.Parameter = parameter;

            var valueConverter = QueryExtensions.GetValueConverter(resolver.Parameter);
            resolver.Setter = valueConverter.Item1;
            resolver.SetterTarget = valueConverter.Item2;

            if (!relationalQueryContext.Parameters.TryGetValue(resolver.Parameter.InvariantName, out resolver.Value))
            {
                // A parameter whose name starts with "__ef_filter" comes from a model-level query
                // filter. Such parameters cannot be resolved here, so the user is told to call
                // IgnoreQueryFilters.
                if (resolver.Parameter.InvariantName.StartsWith("__ef_filter"))
                {
                    throw new Exception("Please use 'IgnoreQueryFilters()'. The HasQueryFilter is not yet supported.");
                }
                else
                {
                    throw new Exception("The following parameter could not be found: " + resolver.Parameter);
                }
            }

            bulkOperation.StagingTableFilterFormulaParameters.Add(resolver.BindAndGetName);
        }

        string str = sqlFormula;
        // The optional user formula is wrapped so it appends to the template's condition. For
        // example, "X > 1" becomes " AND ( X > 1 )". Without a user formula, the placeholder is
        // removed.
        if (!string.IsNullOrEmpty(bulkOperation.QueryFilterPrimaryKeyAndFormula))
        {
            str = str.Replace($"{{QueryFilterPrimaryKeyAndFormula}}", $" AND ( {bulkOperation.QueryFilterPrimaryKeyAndFormula} )");
        }
        else
        {
            str = str.Replace($"{{QueryFilterPrimaryKeyAndFormula}}", "");
        }

        // Each action stores the formula in its own staging table filter formula.
        if (bulkOperationActionType == BulkOperationActionType.Insert)
        {
            bulkOperation.InsertStagingTableFilterFormula = str;
        }
        else if (bulkOperationActionType == BulkOperationActionType.Update)
        {
            bulkOperation.UpdateStagingTableFilterFormula = str;
        }
        else if (bulkOperationActionType == BulkOperationActionType.Delete)
        {
            bulkOperation.DeleteStagingTableFilterFormula = str;
        }
        else if (bulkOperationActionType == BulkOperationActionType.Merge)
        {
            bulkOperation.MergeStagingTableFilterFormula = str;
        }
        // Any other action type, such as Synchronize, leaves every formula unchanged.
        return;
    }

    public static bool HasNoTransaction(this DbContext context)
    {
        // Returns true only when none of the three sources has a transaction: the context's own
        // transaction, an enlisted System.Transactions transaction, and the ambient
        // Transaction.Current.
        return context.Database.CurrentTransaction == null && System.Transactions.TransactionsDatabaseFacadeExtensions.GetEnlistedTransaction(context.Database) == null && System.Transactions.Transaction.Current == null;
    }

    public static bool ContainsItem<T>(this ICollection<T> collection, T value)
    {
        // Calls ICollection.Contains, so the equality rules and the cost depend on the collection;
        // a List scans linearly, and a HashSet hashes.
        return collection.Contains(value);
    }

    public static bool ContainsEither<T>(this ICollection<T> collection, T value, T value2)
    {
        return collection.Contains(value) || collection.Contains(value2);
    }

    public static bool ContainsAll<T>(this ICollection<T> collection, params T[] value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            T item = value[i];
            if (collection.Contains(item))
            {
                return true;
            }
        }

        return false;
    }

    public static List<ITableMappingBase> GetTableOrViewMappings(this IEntityType entityType)
    {
        // View mappings are used only when the entity has no table mapping. An entity with neither
        // gives an empty list.
        var tableMapping = entityType.GetTableMappings().Cast<ITableMappingBase>().ToList();

        if (tableMapping.Count == 0)
        {
            tableMapping = entityType.GetViewMappings().Cast<ITableMappingBase>().ToList();
        }

        return tableMapping;
    }

    public static bool AddIfMissing<T>(this ICollection<T> collection, T value)
    {
        // Returns true only when the value was added, so callers can tell a new value from a
        // duplicate.
        if (collection.Contains(value) == false)
        {
            collection.Add(value);
            return true;
        }

        return false;
    }

    public static bool IsLazyLoadingEnabled(this INavigation nav)
        => nav.LazyLoadingEnabled;

    public static bool IsSkipLazyLoadingEnabled(this ISkipNavigation nav)
        => nav.LazyLoadingEnabled;

    /// <summary>
    /// For a property declared on a complex type, this returns the entity that contains that
    /// complex type, however deeply it is nested. Otherwise, the declaring type is cast directly to
    /// an entity type.
    /// </summary>
    internal static IEntityType GetOwningEntityType(this IProperty property)
        => property.DeclaringType is IComplexType complexType
            ? complexType.ContainingEntityType
            : (IEntityType)property.DeclaringType;

    /// <summary>
    /// Builds the name path for a property inside nested complex types. The loop prepends each
    /// enclosing complex property before the previous one, e.g. Inner then Outer gives
    /// "Outer.Inner.Street". avoidDot has no effect on the result.
    /// </summary>
    internal static string GetPropertyPath(this IProperty property, bool avoidDot = false)
    {
        string value = "";

        if (property.DeclaringType is IComplexType complexType)
        {
            value = complexType.ComplexProperty.Name;
            // Loop through all parent complex type
            while (true)
            {
                if (complexType.ComplexProperty.DeclaringType is not IComplexType declaringComplexType)
                {
                    break;
                }
                complexType = declaringComplexType;
                value = $"{complexType.ComplexProperty.Name}.{value}";
            }

            value = $"{value}.{property.Name}";
        }
        else
        {
            value = property.Name;
        }

        return value;
    }

    public static bool IsTrueOrNull(this bool? value)
    {
        // A missing value counts as true, so only an explicit false returns false.
        if (value == null || value == true)
        {
            return true;
        }

        return false;
    }

    public static bool IsTrue(this bool value)
    {
        return value;
    }

    internal static IEntityType GetRootEntityType(this IEntityType entityType)
    {
        // Follows BaseType up the inheritance chain. For example, if C derives from B and B
        // derives from A, the result is A. A type with no base returns itself.
        while (entityType.BaseType != null)
        {
            entityType = entityType.BaseType;
        }

        return entityType;
    }

    internal static Action<BulkOperation<TEntity>> WithCancellationToken<TEntity>(this Action<BulkOperation<TEntity>> x, CancellationToken value)
        where TEntity : class
    {
        // A default token returns x unchanged, which may be null. Otherwise the returned delegate
        // first sets the operation's CancellationToken and then runs x if there is one, so x can
        // still replace the token.
        if (value != default)
        {
            void result(BulkOperation<TEntity> y)
            {
                if (value != default)
                {
                    y.CancellationToken = value;
                }

                if (x is not null)
                {
                    x(y);
                }
            }
            return result;
        }

        return x;
    }

    internal static Action<BulkOperation> WithCancellationTokenUntyped(this Action<BulkOperation> x, CancellationToken value)
    {
        // Works like the generic overload but for the untyped BulkOperation. It assigns the token
        // before invoking x, and only wraps x when the token is not default.
        if (value != default)
        {
            void result(BulkOperation y)
            {
                if (value != default)
                {
                    y.CancellationToken = value;
                }

                if (x is not null)
                {
                    x(y);
                }
            }
            return result;
        }

        return x;
    }
}
