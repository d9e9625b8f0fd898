/*
 * Writes lists of entities to the database in bulk by driving a BulkOperation through delete,
 * insert, merge, synchronize and update runs, one run per mapped entity type. Each Dispatch method
 * turns the input into a list and resolves the conceptual entity type. For table-per-type models
 * it splits the items along the hierarchy from GetEntityTypeHierarchy; otherwise it groups them by
 * the entity type mappings of the root entity set. Each group goes to a worker, which either hands
 * off to a stored procedure or fills column mappings, table name, timeout and data source on the
 * shared operation, runs it, and then undoes the settings it added itself. Because one operation
 * object is reused for every group, that undo step is what lets the next group compute its own
 * mappings and table name. The public Invoke methods and BulkDeleteReversed only reorder arguments
 * into a Dispatch call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
///     Runs bulk delete, insert, merge, update and synchronize operations for a list of entities,
///     splitting them by entity type when an inheritance hierarchy is involved.
/// </summary>
internal class BulkWriteHelper
{
    /// <summary>
    /// Splits the items for a delete and calls BulkInsertRows once per group, and it is
    /// BulkInsertRows that runs BulkDelete. Returns without any database work when the input is
    /// empty.
    /// </summary>
    internal static void DispatchBulkDelete<T0>(DbContext context, BulkOperation<T0> bulk, IEnumerable<object> targetedEntities) where T0 : class
    {
        var operation = bulk;
        // Materializes the enumerable once, because it is counted, indexed and filtered several
        // times below.
        var items = ObjectExtensions.ToOptimizedList<object>(targetedEntities, 0);

        if (items.Count == 0)
            return;

        Type entityType;
        // With IsBulkOperation set, the type comes from the generic argument T0; otherwise it
        // comes from the first item's runtime type.
        if (operation.IsBulkOperation)
        {
            // GetObjectType maps a proxy type to its entity type, so the model lookup uses the
            // entity's own name.
            entityType = ObjectContext.GetObjectType(typeof(T0));
        }
        else
        {
            // Only the first item decides the type used for the inheritance checks; the split
            // further down still looks at every item's own type.
            entityType = ObjectContext.GetObjectType(items[0].GetType());
        }

        // The model lookup uses the short type name only.
        var entityModel = EdmxMetadataExtensions.GetConceptualEntityType(context, entityType.Name);

        // With IsBulkOperation set, any TPC, TPH or TPT mapping is rejected before anything is
        // written.
        if (operation.IsBulkOperation && (entityModel.IsTPC || entityModel.IsTPH || entityModel.IsTPT))
        {
            throw new Exception(ErrorMessages.UntypedListTpcTphTptMessage);
        }

        if (entityModel.IsTPT)
        {
            var hierarchy = GetEntityTypeHierarchy(context, items);
            // The hierarchy comes back root-first, and reversing it makes the delete visit the
            // most derived types first and the root type last. Example: items of Dog and Cat, both
            // derived from Animal, give [Animal, Dog, Cat], which is reversed to [Cat, Dog,
            // Animal].
            hierarchy.Reverse();

            foreach (var targetTypeItem in hierarchy)
            {
                // Each group holds every item assignable to that type, so base-type groups also
                // contain derived items. In the example, the Animal pass gets every Dog and Cat
                // item.
                var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(y => targetTypeItem.Item1.IsAssignableFrom(ObjectContext.GetObjectType(y.GetType()))), items.Capacity);
                // Only the type name is passed, as targetName, so BulkInsertRows leaves targetType
                // null and builds its data source by name.
                BulkInsertRows(operation, context, entities, true, null, targetTypeItem.Item1.Name);
            }
        }
        else
        {
            // Moves to the root model, because the split below reads the root's entity set
            // mapping.
            while (entityModel.BaseType != null)
            {
                entityModel = entityModel.BaseType;
            }

            if (operation.IsBulkOperation)
            {
                // Counts the type mappings in the root set whose entity type name equals T0's
                // name. Exactly one is required, so zero matches or several both end in the
                // exception below.
                var totalSet = entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.Count(y => typeof(T0).Name == y.EntityType.Name);
                if (totalSet == 1)
                {
                    // The whole list goes into one call, and BulkInsertRows takes the type from
                    // the first item.
                    var entities = ObjectExtensions.ToOptimizedList<object>(items, items.Capacity);
                    BulkInsertRows(operation, context, entities, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            { // Subclasses
                // Makes one call per type mapping, each with the items whose runtime type name
                // equals that mapping's entity type name. Example: mappings Animal, Dog and Cat
                // with 2 Dog items and 1 Cat item give calls with 0, 2 and 1 items; the empty call
                // returns at once. Items whose type name matches no mapping are not written.
                entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(schemaEntityType =>
                {
                    var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == schemaEntityType.EntityType.Name), items.Capacity);
                    BulkInsertRows(operation, context, entities, true, null, null);
                });
            }
        }
    }

    /// <summary>
    /// Same as DispatchBulkDelete, with the operation as the first argument.
    /// </summary>
    internal static void BulkDeleteReversed<T0>(BulkOperation<T0> bulk, DbContext context, IEnumerable<object> targetedEntities) where T0 : class
    {
        DispatchBulkDelete(context, bulk, targetedEntities);
    }

    /// <summary>
    /// Runs BulkDelete for one group of items that share a target type. The target is resolved from
    /// targetType, from targetName or from the first item. The group is then either sent to a
    /// mapped delete stored procedure or configured on the shared operation, executed, and partly
    /// reset so the next group starts from the caller's settings.
    /// </summary>
    internal static void BulkInsertRows<T0>(BulkOperation<T0> bulk, DbContext context, List<object> items, bool disableTransaction, Type targetType = null, string targetName = null) where T0 : class
    {
        var operation = bulk;
        if (items.Count == 0)
            return;

        // SchemaName stays null and is only passed on to the data reader builders.
        List<string> SchemaName = null;
        // Becomes true only when this call opened the connection, and in that case this call also
        // closes it afterwards.
        var isImportModeAlreadySetup = false;

        // The type is taken from the first item only when neither a type nor a name is given. With
        // just a name, as on the TPT delete path, targetType stays null and the by-name builders
        // are used further down.
        if (targetType == null && targetName == null)
        {
            targetType = ObjectContext.GetObjectType(items[0].GetType());
        }

        if (targetName == null)
            targetName = targetType.Name;

        // On the by-name path this sets EntityType to null.
        operation.EntityType = targetType;

        // The lookup is by name, so targetName must match a conceptual entity type name; otherwise
        // the exception below is thrown.
        var entityModel = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(item => item.Name == targetName);

        if (entityModel == null)
            throw new Exception("Entity not found in model.");

        // A delete stored procedure mapped for the entity takes over the whole group unless
        // DisableStoredProcedure is set. This check comes before the connection is opened, and the
        // method returns without touching mappings, table name or data source.
        if (!operation.DisableStoredProcedure && entityModel.FunctionMapping != null && entityModel.FunctionMapping.DeleteFunction != null &&
            !string.IsNullOrEmpty(entityModel.FunctionMapping.Delete.StoreFunctionName))
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
            }
            StoredProcedureExecutor.DeleteThroughProcedure(operation, context, items, targetType);
            return;
        }

        // Opens the connection only if it is closed and records that, so a connection the caller
        // already opened is left open at the end.
        if (operation.Connection.State == ConnectionState.Closed)
        {
            isImportModeAlreadySetup = true;
            DbContextExtensions.OpenConnection(operation.Connection, context);
        }

        object dataSource;

        // The parallel path builds a DataTable and is refused when IsBulkOperation is set; the
        // other path streams the items through a data reader.
        if (operation.UseParallel)
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }
            dataSource = targetType != null ? DbContextExtensions.ToDataTable<object>(context, items, targetType, true, true) : DbContextExtensions.ToDataTable<object>(context, items, targetName, true, true);
        }
        else
        {
            dataSource = targetType != null ? DbContextExtensions.CreateDataReader<object>(context, items, targetType, null, true, true, SchemaName, false) : DbContextExtensions.CreateDataReaderByName<object>(context, items, targetName, null, true, true, SchemaName, false);
        }

        var addedColumnMappings = false;
        var addedTableName = false;

        // Mappings are built automatically only when the caller configured no column mappings,
        // input expressions or input name lists. addedColumnMappings then marks them for removal
        // at the end.
        if (operation.ColumnMappings.Count == 0 && operation.ColumnInputExpression == null &&
            operation.ColumnInputOutputExpression == null && (operation.ColumnInputNames == null || operation.ColumnInputNames.Count == 0) &&
            (operation.ColumnInputOutputNames == null || operation.ColumnInputOutputNames.Count == 0))
        {
            addedColumnMappings = true;

            var mappings = SqlColumnMappings.GetColumnMappings(context, targetName).ToList();
            mappings.ForEach(x => ColumnMappingExtensions.Add(operation.ColumnMappings, x.SourceColumn, x.DestinationColumn));
            // ToDictionary throws on a repeated SourceColumn, so the mapping list for the target
            // must have unique source columns.
            operation.ColumnNameOverrides = mappings.ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);

            // ColumnMapping
            if (operation.AllowConcurrency)
            {
                // With AllowConcurrency, each concurrency column in the mapping fragment is
                // flagged. An existing Input mapping to that column is widened to InputOutput, and
                // a column with no mapping is added with direction None.
                var concurrencyProperties = entityModel.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.IsPartOfConcurrency);
                foreach (var concurrencyProperty in concurrencyProperties)
                {
                    var mapping = operation.ColumnMappings.FirstOrDefault(x => x.DestinationName == concurrencyProperty.ColumnName);

                    if (mapping != null)
                    {
                        mapping.IsConcurrencyColumn = true;

                        if (mapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            mapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        operation.ColumnMappings.Add(new ColumnMapping<T0>(concurrencyProperty.AccessorPath, concurrencyProperty.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                    }
                }
            }

            // Identity flags are set for non-TPT types and for the TPT root; a derived TPT type
            // gets none here. Only identity accessors that already have a mapping are flagged.
            if (!entityModel.IsTPT || entityModel.BaseType == null)
            {
                var identityColumns = entityModel.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.IsIdentity);
                foreach (var identityColumn in identityColumns)
                {
                    var identityColumnMapped = operation.ColumnMappings.Find(item => item.SourceName == identityColumn.AccessorPath);
                    if (identityColumnMapped != null)
                    {
                        identityColumnMapped.IsIdentity = true;
                    }
                }
            }

            // Primary keys are inferred from the root model only when the caller gave no key
            // expression and no key names.
            if (operation.ColumnPrimaryKeyExpression == null && (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0))
            {
                var rootModel = entityModel;
                while (rootModel.BaseType != null)
                {
                    rootModel = rootModel.BaseType;
                }

                // The rule is all-or-nothing: key columns are marked only if every key property of
                // the root has a mapping. Example: a root key of (OrderId, LineNo) with only
                // OrderId mapped marks neither column.
                if (rootModel.Properties.Where(x => x.IsPrimaryKey).All(y => operation.ColumnMappings.Exists(z => z.SourceName == y.Name)))
                {
                    var primaryKeys = rootModel.Properties.Where(x => x.IsPrimaryKey);
                    foreach (var primaryKey in primaryKeys)
                    {
                        // Find cannot return null here, because the All check above passed for
                        // every key property.
                        operation.ColumnMappings.Find(item => item.SourceName == primaryKey.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            // When the caller supplied mappings, those mappings are left as they are, but
            // ColumnNameOverrides is still rebuilt from the model for this target.
            var mappings = SqlColumnMappings.GetColumnMappings(context, targetName);
            operation.ColumnNameOverrides = mappings.ToList().ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);
        }

        // The table name comes from the store entity set of the target's mapping fragment only
        // when none is set. It is flagged so it is cleared at the end; otherwise the next group in
        // a dispatch loop would keep this group's table.
        if (string.IsNullOrEmpty(operation.DestinationTableName))
        {
            addedTableName = true;
            operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (operation.BatchTimeout == 0)
        {
            // Math.Max with 0 yields the connection timeout, so a ConnectionTimeout of 15 gives a
            // BatchTimeout of 15. A non-zero value from the caller is kept, and the value set here
            // is not reset afterwards, so later groups keep it.
            operation.BatchTimeout = Math.Max(operation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        // The caller's DataSource is saved and restored around the run, so this group's data is
        // used only for this run.
        var savedDataSource = operation.DataSource;

        operation.DataSource = dataSource;
        // SuppressErrors and CaseSensitiveLookup are set for this run and are not restored
        // afterwards.
        operation.SuppressErrors = true;
        operation.CaseSensitiveLookup = true;
        DbContextExtensions.AttachBulkOperationLog(operation, context);
        // Post-configuration runs after mappings, table name, timeout and data source are in
        // place, so it sees the final settings.
        BulkMappingState.InvokePostConfiguration(operation);
        operation.BulkDelete();
        // This step and the cleanup below run only if BulkDelete returns normally.
        operation.DataSource = savedDataSource;

        if (isImportModeAlreadySetup)
        {
            DbContextExtensions.CloseOwnedConnection(operation.Connection, context);
        }

        // Clears every mapping only when this call built them, including any added by the
        // concurrency step, so the next group rebuilds its own. Mappings given by the caller stay.
        if (addedColumnMappings)
        {
            operation.ColumnMappings.Clear();
        }

        if (addedTableName)
        {
            // Resetting the name to empty makes the next call derive the table name again.
            operation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Uses the same split as DispatchBulkDelete but hands the groups to BulkInsertRecords and
    /// forwards extraColumns to each. TPT hierarchies are walked root-first without reversing, so
    /// base-type rows are inserted before derived-type rows.
    /// </summary>
    internal static void DispatchBulkInsert<T0>(DbContext context, BulkOperation<T0> bulk, IEnumerable<object> targetedEntities, List<object> extraColumns = null) where T0 : class
    {
        var operation = bulk;
        var items = ObjectExtensions.ToOptimizedList<object>(targetedEntities, 0);

        if (items.Count == 0)
            return;

        Type entityType;
        if (operation.IsBulkOperation)
        {
            entityType = ObjectContext.GetObjectType(typeof(T0));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(items[0].GetType());
        }

        var entityModel = EdmxMetadataExtensions.GetConceptualEntityType(context, entityType.Name);

        if (operation.IsBulkOperation && (entityModel.IsTPC || entityModel.IsTPH || entityModel.IsTPT))
        {
            throw new Exception(ErrorMessages.UntypedListTpcTphTptMessage);
        }

        if (entityModel.IsTPT)
        {
            // Each hierarchy entry gets every item assignable to its type, starting with the root.
            foreach (var targetTypeItem in GetEntityTypeHierarchy(context, items))
            {
                var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(y => targetTypeItem.Item1.IsAssignableFrom(ObjectContext.GetObjectType(y.GetType()))), items.Capacity);
                // Unlike the delete path, the Type itself is passed here, so the worker keeps a
                // non-null targetType for the reflection-based copy-back of output values.
                BulkInsertRecords(operation, context, entities, true, extraColumns, targetTypeItem.Item1, null);
            }
        }
        else
        {
            while (entityModel.BaseType != null)
            {
                entityModel = entityModel.BaseType;
            }

            if (operation.IsBulkOperation)
            {
                // Requires exactly one type mapping named like T0 in the root set, as on the
                // delete path.
                var totalSet = entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.Count(y => typeof(T0).Name == y.EntityType.Name);
                if (totalSet == 1)
                {
                    var entities = ObjectExtensions.ToOptimizedList<object>(items, items.Capacity);
                    BulkInsertRecords(operation, context, entities, true, extraColumns, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            { // Subclasses
                entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(schemaEntityType =>
                {
                    // One call per type mapping, with the items whose runtime type name matches
                    // it; empty groups return at once.
                    var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == schemaEntityType.EntityType.Name), items.Capacity);
                    BulkInsertRecords(operation, context, entities, true, extraColumns, null, null);
                });
            }
        }
    }

    /// <summary>
    /// Public entry that forwards to DispatchBulkInsert with the operation as the first argument.
    /// </summary>
    public static void InvokeBulkInsert<T0>(BulkOperation<T0> bulk, DbContext context, IEnumerable<object> targetedEntities, List<object> extraColumns = null) where T0 : class
    {
        DispatchBulkInsert(context, bulk, targetedEntities, extraColumns);
    }

    /// <summary>
    /// Inserts one group of same-type items through the shared operation. Beyond the steps shared
    /// with the other workers, it can re-enter through a generic cast method, route to an insert
    /// stored procedure, set key directions for identity keys and, on the parallel path, copy
    /// output columns back into the items.
    /// </summary>
    internal static void BulkInsertRecords<T0>(BulkOperation<T0> bulk, DbContext context, List<object> items, bool disableTransaction, List<object> extraColumns = null, Type targetType = null, string targetName = null) where T0 : class
    {
        var operation = bulk;
        if (items.Count == 0)
            return;

        List<string> SchemaName = null;
        var isImportModeAlreadySetup = false;

        if (targetType == null && targetName == null)
        {
            targetType = ObjectContext.GetObjectType(items[0].GetType());
        }

        if (targetName == null)
            targetName = targetType.Name;

        operation.EntityType = targetType;

        // When an include-graph builder is set and the group's type differs from T0, the work is
        // redone through the public static BulkInsertCast method, made generic over the group's
        // type, with the same arguments, and this call returns. The method is found by its name
        // string, so renaming it breaks this path at run time.
        if (operation.IncludeGraphOperationBuilder != null)
        {
            if (targetType != typeof(T0))
            {
                var strongTypeMethod = typeof(PublicInternalBulkOperationManager).GetMethod("BulkInsertCast", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(targetType);
                strongTypeMethod.Invoke(null, new object[] { operation, context, items, disableTransaction, extraColumns, targetType, targetName });
                return;
            }

            // The builder is invoked, with the operation itself, only when the group's type equals
            // T0.
            operation.IncludeGraphOperationBuilder(operation);
        }

        // Verify if entity is mapped
        var entityModel = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(item => item.Name == targetName);

        // A targetName that is not in the conceptual model throws here.
        if (entityModel == null)
            throw new Exception("Entity not found in model.");

        // An insert stored procedure mapped for the entity takes the whole group unless
        // DisableStoredProcedure is set; IsBulkOperation makes this branch throw instead.
        if (!operation.DisableStoredProcedure && entityModel.FunctionMapping != null && entityModel.FunctionMapping.InsertFunction != null &&
            !string.IsNullOrEmpty(entityModel.FunctionMapping.Insert.StoreFunctionName))
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
            }
            StoredProcedureExecutor.InsertThroughProcedure(operation, context, items, targetType);
            return;
        }

        // Opens the connection only if it is closed, and the flag ties closing it to this call.
        if (operation.Connection.State == ConnectionState.Closed)
        {
            isImportModeAlreadySetup = true;
            DbContextExtensions.OpenConnection(operation.Connection, context);
        }

        object dataSource;

        if (operation.UseParallel)
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }
            // The DataTable is kept in dataSource because output values are read back from its
            // rows after the insert.
            dataSource = targetType != null ? DbContextExtensions.BuildDataTable<object>(context, items, targetType, extraColumns, false, true) : DbContextExtensions.BuildDataTableByName<object>(context, items, targetName, extraColumns, false, true);
        }
        else
        {
            // SkipInsertForInternalFeatures from the internal options is passed only to the data
            // reader builders.
            dataSource = targetType != null ? DbContextExtensions.CreateDataReader<object>(context, items, targetType, extraColumns, false, true, SchemaName, operation.InternalOptions.SkipInsertForInternalFeatures) : DbContextExtensions.CreateDataReaderByName<object>(context, items, targetName, extraColumns, false, true, SchemaName, operation.InternalOptions.SkipInsertForInternalFeatures);
        }

        var addedTableName = false;
        // The result of ConfigureColumnMappings is the flag that decides whether the mappings are
        // cleared at the end.
        var addedColumnMappings = BulkMappingBuilder.ConfigureColumnMappings(operation, context, entityModel, targetName, false, true);

        // These are the directions used for key mappings below. With AutoMapOutputDirection on,
        // keys get InputOutput and inherited identity keys get Output; with it off, keys get Input
        // and inherited identity keys get None, so no key gets an output direction.
        var inputDirection = ColumnMappingDirectionType.InputOutput;
        var outputDirection = ColumnMappingDirectionType.Output;

        if (!operation.AutoMapOutputDirection)
        {
            inputDirection = ColumnMappingDirectionType.Input;
            outputDirection = ColumnMappingDirectionType.None;
        }

        // Keys are handled only for non-TPT types and for the TPT root.
        if (!entityModel.IsTPT || entityModel.BaseType == null)
        {
            // mapKeys is true for TPC or TPH types, or when the type declares a key with an
            // Identity store-generated pattern. Example: a plain type whose key Id is Identity
            // sets it, while the same type with a client-set key leaves the mappings as
            // configured.
            var mapKeys = entityModel.IsTPC || entityModel.IsTPH
                || (entityModel.Key != null && entityModel.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity"));

            if (mapKeys)
            {
                // The type declares its own key, so every key property gets inputDirection, and a
                // key with no mapping is added with IsMarked set.
                if (entityModel.Key != null)
                {
                    foreach (var keyRef in entityModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        if (mapping != null)
                        {
                            mapping.Direction = inputDirection;
                        }
                        else
                        {
                            operation.ColumnMappings.Add(new ColumnMapping<T0>(keyRef.Name, CollectionHelpers.ResolveColumnName(keyRef.Property.Name, operation), inputDirection) { IsMarked = true });
                        }
                    }

                    if (!entityModel.IsTPT || entityModel.BaseType == null)
                    {
                        // Flags each mapped property whose store-generated pattern is Identity as
                        // an identity column; properties without a mapping are skipped.
                        foreach (var property in entityModel.Properties)
                        {
                            if (property.StoreGeneratedPattern == "Identity")
                            {
                                var identityColumnMapped = operation.ColumnMappings.Find(x => x.SourceName == property.Name);
                                if (identityColumnMapped != null)
                                {
                                    identityColumnMapped.IsIdentity = true;
                                }
                            }
                        }
                    }

                    // Keys are inferred only for mappings this call built and only when the caller
                    // gave no key expression or names. The same all-or-nothing rule as in
                    // BulkInsertRows applies, checked against the root type's key properties.
                    if (addedColumnMappings && operation.ColumnPrimaryKeyExpression == null && (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0))
                    {
                        var rootModel = entityModel;
                        while (rootModel.BaseType != null)
                        {
                            rootModel = rootModel.BaseType;
                        }

                        if (rootModel.Properties.Where(x => x.IsPrimaryKey).All(y => operation.ColumnMappings.Exists(z => z.SourceName == y.Name)))
                        {
                            foreach (var primaryKey in rootModel.Properties.Where(x => x.IsPrimaryKey))
                            {
                                operation.ColumnMappings.Find(item => item.SourceName == primaryKey.Name).IsPrimaryKey = true;
                            }
                        }
                    }
                }
                else
                {
                    // The type has no key of its own, so the key comes from the root of its base
                    // chain.
                    var rootModel = entityModel.BaseType;
                    while (rootModel.BaseType != null)
                    {
                        rootModel = rootModel.BaseType;
                    }

                    foreach (var keyRef in rootModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        // Each root key property gets outputDirection if it is an Identity column
                        // and inputDirection otherwise; missing mappings are added with IsMarked
                        // set.
                        var direction = keyRef.Property.StoreGeneratedPattern != "Identity" ? inputDirection : outputDirection;

                        if (mapping != null)
                        {
                            mapping.Direction = direction;
                        }
                        else
                        {
                            operation.ColumnMappings.Add(new ColumnMapping<T0>(keyRef.Name, CollectionHelpers.ResolveColumnName(keyRef.Property.Name, operation), direction) { IsMarked = true });
                        }
                    }

                    // Identity flags here come from the root type's properties, not from the
                    // group's own type.
                    foreach (var property in rootModel.Properties)
                    {
                        if (property.StoreGeneratedPattern == "Identity")
                        {
                            var identityColumnMapped = operation.ColumnMappings.Find(x => x.SourceName == property.Name);
                            if (identityColumnMapped != null)
                            {
                                identityColumnMapped.IsIdentity = true;
                            }
                        }
                    }

                    if (addedColumnMappings && operation.ColumnPrimaryKeyExpression == null && (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0))
                    {
                        if (rootModel.Properties.Where(x => x.IsPrimaryKey).All(y => operation.ColumnMappings.Exists(z => z.SourceName == y.Name)))
                        {
                            foreach (var primaryKey in rootModel.Properties.Where(x => x.IsPrimaryKey))
                            {
                                operation.ColumnMappings.Find(item => item.SourceName == primaryKey.Name).IsPrimaryKey = true;
                            }
                        }
                    }
                }
            }
        }

        // The table name is derived only when none is set, and it is cleared again at the end.
        if (string.IsNullOrEmpty(operation.DestinationTableName))
        {
            addedTableName = true;
            operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (operation.BatchTimeout == 0)
        {
            // A zero BatchTimeout takes the connection timeout; a non-zero value is kept.
            operation.BatchTimeout = Math.Max(operation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var savedDataSource = operation.DataSource;

        operation.DataSource = dataSource;
        operation.SuppressErrors = true;
        operation.CaseSensitiveLookup = true;
        DbContextExtensions.AttachBulkOperationLog(operation, context);
        BulkMappingState.InvokePostConfiguration(operation);

        // If no key names are set after post-configuration but WarningMessages holds entries,
        // those entries become the key names, WarningMessages is cleared and HasOutputs is set.
        // Because this runs after InvokePostConfiguration, whatever that step leaves in
        // WarningMessages is what gets used.
        if (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (operation.WarningMessages != null && operation.WarningMessages.Count > 0)
            {
                operation.ColumnPrimaryKeyNames = new List<string>();
                operation.ColumnPrimaryKeyNames.AddRange(operation.WarningMessages);
                operation.WarningMessages = null;
                operation.HasOutputs = true;
            }
        }

        operation.BulkInsert();
        // Restores the caller's DataSource; an exception from BulkInsert skips this and every step
        // after it.
        operation.DataSource = savedDataSource;

        if (isImportModeAlreadySetup)
        {
            DbContextExtensions.CloseOwnedConnection(operation.Connection, context);
        }

        // Parallel copy-back: for each Output or InputOutput mapping, the value in each DataTable
        // row is written through reflection, including to non-public properties, to the item at
        // the same index. This relies on row i matching items[i], and it needs a property named
        // exactly SourceName on targetType.
        if (operation.UseParallel)
        {
            var datatable = (DataTable)dataSource;
            foreach (var mapping in operation.ColumnMappings)
            {
                if (mapping.Direction == ColumnMappingDirectionType.Output ||
                    mapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = targetType.GetProperty(mapping.SourceName, (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

                    for (var i = 0; i < datatable.Rows.Count; i++)
                    {
                        property.SetValue(items[i], datatable.Rows[i][mapping.SourceName], null);
                    }
                }
            }
        }

        // Clearing comes after the copy-back, so mappings this call added are still used there.
        if (addedColumnMappings)
        {
            operation.ColumnMappings.Clear();
        }

        if (addedTableName)
        {
            operation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Uses the same split as DispatchBulkInsert, walking TPT hierarchies root-first, but sends the
    /// groups to BulkMergeRecords and has no extraColumns.
    /// </summary>
    internal static void DispatchBulkMerge<T0>(DbContext context, BulkOperation<T0> bulk, IEnumerable<object> targetedEntities) where T0 : class
    {
        var operation = bulk;
        var items = ObjectExtensions.ToOptimizedList<object>(targetedEntities, 0);

        if (items.Count == 0)
            return;

        Type entityType;
        if (operation.IsBulkOperation)
        {
            entityType = ObjectContext.GetObjectType(typeof(T0));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(items[0].GetType());
        }

        var entityModel = EdmxMetadataExtensions.GetConceptualEntityType(context, entityType.Name);

        if (operation.IsBulkOperation && (entityModel.IsTPC || entityModel.IsTPH || entityModel.IsTPT))
        {
            throw new Exception(ErrorMessages.UntypedListTpcTphTptMessage);
        }

        if (entityModel.IsTPT)
        {
            foreach (var targetTypeItem in GetEntityTypeHierarchy(context, items))
            {
                var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(y => targetTypeItem.Item1.IsAssignableFrom(ObjectContext.GetObjectType(y.GetType()))), items.Capacity);
                BulkMergeRecords(operation, context, entities, true, targetTypeItem.Item1, null);
            }
        }
        else
        {
            while (entityModel.BaseType != null)
            {
                entityModel = entityModel.BaseType;
            }

            if (operation.IsBulkOperation)
            {
                // Exactly one type mapping named like T0 must exist in the root set; otherwise the
                // method throws.
                var totalSet = entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.Count(y => typeof(T0).Name == y.EntityType.Name);
                if (totalSet == 1)
                {
                    var entities = ObjectExtensions.ToOptimizedList<object>(items, items.Capacity);
                    BulkMergeRecords(operation, context, entities, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            { // Subclasses
                entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(schemaEntityType =>
                {
                    // One merge call per type mapping, grouped by runtime type name.
                    var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == schemaEntityType.EntityType.Name), items.Capacity);
                    BulkMergeRecords(operation, context, entities, true, null, null);
                });
            }
        }
    }

    /// <summary>
    /// Public entry that forwards to DispatchBulkMerge with the operation as the first argument.
    /// </summary>
    public static void InvokeBulkMerge<T0>(BulkOperation<T0> bulk, DbContext context, IEnumerable<object> targetedEntities) where T0 : class
    {
        DispatchBulkMerge(context, bulk, targetedEntities);
    }

    /// <summary>
    /// Merges one group of same-type items. It follows the insert worker's structure but has no
    /// stored procedure branch, and it decides identity key directions with MergeKeepIdentity.
    /// </summary>
    internal static void BulkMergeRecords<T0>(BulkOperation<T0> bulk, DbContext context, List<object> items, bool disableTransaction, Type targetType = null, string targetName = null) where T0 : class
    {
        var operation = bulk;
        if (items.Count == 0)
            return;

        List<string> SchemaName = null;
        var isImportModeAlreadySetup = false;

        if (targetType == null && targetName == null)
        {
            targetType = ObjectContext.GetObjectType(items[0].GetType());
        }

        if (targetName == null)
            targetName = targetType.Name;

        operation.EntityType = targetType;

        if (operation.IncludeGraphOperationBuilder != null)
        {
            if (targetType != typeof(T0))
            {
                // Re-enters through the public static BulkMergeCast method, made generic over the
                // group's type, when a graph builder is set and the type differs from T0; the
                // method is looked up by name.
                var strongTypeMethod = typeof(PublicInternalBulkOperationManager).GetMethod("BulkMergeCast", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(targetType);
                strongTypeMethod.Invoke(null, new object[] { operation, context, items, disableTransaction, targetType, targetName });
                return;
            }

            operation.IncludeGraphOperationBuilder(operation);
        }

        var entityModel = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(item => item.Name == targetName);

        // A name that is not in the conceptual model throws before the connection is touched.
        if (entityModel == null)
            throw new Exception("Entity not found in model.");

        if (operation.Connection.State == ConnectionState.Closed)
        {
            isImportModeAlreadySetup = true;
            DbContextExtensions.OpenConnection(operation.Connection, context);
        }

        object dataSource;

        if (operation.UseParallel)
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }
            // The DataTable from the parallel path is read again after the merge to copy output
            // values into the items.
            dataSource = targetType != null ? DbContextExtensions.ToDataTable<object>(context, items, targetType, false, true) : DbContextExtensions.ToDataTable<object>(context, items, targetName, false, true);
        }
        else
        {
            dataSource = targetType != null ? DbContextExtensions.CreateDataReader<object>(context, items, targetType, null, false, true, SchemaName, false) : DbContextExtensions.CreateDataReaderByName<object>(context, items, targetName, null, false, true, SchemaName, false);
        }

        var addedTableName = false;
        // Called with the same flags as in BulkInsertRecords except the last one; its result again
        // decides the cleanup.
        var addedColumnMappings = BulkMappingBuilder.ConfigureColumnMappings(operation, context, entityModel, targetName, false, false);

        // When the caller restricts input columns by expression or names and the type is TPT,
        // ContinueOnError is switched on and not reset afterwards.
        if (operation.ColumnInputExpression != null || (operation.ColumnInputNames != null && operation.ColumnInputNames.Count > 0))
        {
            if (entityModel.IsTPT)
            {
                operation.ContinueOnError = true;
            }
        }

        var inputDirection = ColumnMappingDirectionType.InputOutput;
        var outputDirection = ColumnMappingDirectionType.Output;

        if (!operation.AutoMapOutputDirection)
        {
            inputDirection = ColumnMappingDirectionType.Input;
            outputDirection = ColumnMappingDirectionType.None;
        }

        if (!entityModel.IsTPT || entityModel.BaseType == null)
        {
            var mapKeys = entityModel.IsTPC || entityModel.IsTPH
                || entityModel.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity");

            if (mapKeys)
            {
                if (entityModel.Key != null)
                {
                    foreach (var keyRef in entityModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        if (mapping != null)
                        {
                            // Only key mappings that already exist are changed; missing keys are
                            // not added in this branch. An Identity key becomes outputDirection
                            // unless MergeKeepIdentity is set. Example: an Identity key Id with
                            // AutoMapOutputDirection on and MergeKeepIdentity off gives Output;
                            // with MergeKeepIdentity on it gives InputOutput.
                            mapping.Direction = !operation.MergeKeepIdentity && keyRef.Property.StoreGeneratedPattern == "Identity" ? outputDirection : inputDirection;
                        }
                    }
                }
                else
                {
                    // For an inherited key, every root key property gets inputDirection whether or
                    // not it is an Identity column, and missing mappings are added with IsMarked
                    // set.
                    var rootModel = entityModel.BaseType;
                    while (rootModel.BaseType != null)
                    {
                        rootModel = rootModel.BaseType;
                    }

                    foreach (var keyRef in rootModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        if (mapping != null)
                        {
                            mapping.Direction = inputDirection;
                        }
                        else
                        {
                            operation.ColumnMappings.Add(new ColumnMapping<T0>(keyRef.Name, CollectionHelpers.ResolveColumnName(keyRef.Property.Name, operation), inputDirection) { IsMarked = true });
                        }
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(operation.DestinationTableName))
        {
            addedTableName = true;
            // The table name comes from the mapping fragment's store entity set when none is set,
            // and it is cleared at the end.
            operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (operation.BatchTimeout == 0)
        {
            operation.BatchTimeout = Math.Max(operation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var saveDataSource = operation.DataSource;

        operation.DataSource = dataSource;
        operation.SuppressErrors = true;
        operation.CaseSensitiveLookup = true;
        DbContextExtensions.AttachBulkOperationLog(operation, context);
        BulkMappingState.InvokePostConfiguration(operation);

        // The same WarningMessages-to-key-names step as in the insert worker runs here, after
        // post-configuration.
        if (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (operation.WarningMessages != null && operation.WarningMessages.Count > 0)
            {
                operation.ColumnPrimaryKeyNames = new List<string>();
                operation.ColumnPrimaryKeyNames.AddRange(operation.WarningMessages);
                operation.WarningMessages = null;
                operation.HasOutputs = true;
            }
        }

        operation.BulkMerge();
        operation.DataSource = saveDataSource;

        if (isImportModeAlreadySetup)
        {
            DbContextExtensions.CloseOwnedConnection(operation.Connection, context);
        }

        // Copies Output and InputOutput values from DataTable row i into items[i] via reflection
        // before the added mappings are cleared.
        if (operation.UseParallel)
        {
            var datatable = (DataTable)dataSource;
            foreach (var mapping in operation.ColumnMappings)
            {
                if (mapping.Direction == ColumnMappingDirectionType.Output || mapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = targetType.GetProperty(mapping.SourceName, (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

                    for (var i = 0; i < datatable.Rows.Count; i++)
                    {
                        property.SetValue(items[i], datatable.Rows[i][mapping.SourceName], null);
                    }
                }
            }
        }

        if (addedColumnMappings)
        {
            operation.ColumnMappings.Clear();
        }

        if (addedTableName)
        {
            operation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Uses the same split as DispatchBulkInsert, walking TPT hierarchies root-first, with the
    /// groups going to BulkSynchronizeRecords.
    /// </summary>
    internal static void DispatchBulkSynchronize<T0>(DbContext context, BulkOperation<T0> bulk, IEnumerable<object> targetedEntities) where T0 : class
    {
        var operation = bulk;
        var items = ObjectExtensions.ToOptimizedList<object>(targetedEntities, 0);

        if (items.Count == 0)
            return;

        Type entityType;
        if (operation.IsBulkOperation)
        {
            entityType = ObjectContext.GetObjectType(typeof(T0));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(items[0].GetType());
        }

        var entityModel = EdmxMetadataExtensions.GetConceptualEntityType(context, entityType.Name);

        if (operation.IsBulkOperation && (entityModel.IsTPC || entityModel.IsTPH || entityModel.IsTPT))
        {
            throw new Exception(ErrorMessages.UntypedListTpcTphTptMessage);
        }

        if (entityModel.IsTPT)
        {
            foreach (var targetTypeItem in GetEntityTypeHierarchy(context, items))
            {
                var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(y => targetTypeItem.Item1.IsAssignableFrom(ObjectContext.GetObjectType(y.GetType()))), items.Capacity);
                BulkSynchronizeRecords(operation, context, entities, true, targetTypeItem.Item1, null);
            }
        }
        else
        {
            while (entityModel.BaseType != null)
            {
                entityModel = entityModel.BaseType;
            }

            if (operation.IsBulkOperation)
            {
                // Exactly one type mapping named like T0 must exist in the root set; otherwise the
                // method throws.
                var totalSet = entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.Count(y => typeof(T0).Name == y.EntityType.Name);
                if (totalSet == 1)
                {
                    var entities = ObjectExtensions.ToOptimizedList<object>(items, items.Capacity);
                    BulkSynchronizeRecords(operation, context, entities, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            { // Subclasses
                entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(schemaEntityType =>
                {
                    // One synchronize call per type mapping, with the items whose runtime type
                    // name matches it.
                    var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == schemaEntityType.EntityType.Name), items.Capacity);
                    BulkSynchronizeRecords(operation, context, entities, true, null, null);
                });
            }
        }
    }

    /// <summary>
    /// Public entry that forwards to DispatchBulkSynchronize with the operation as the first
    /// argument.
    /// </summary>
    public static void InvokeBulkSynchronize<T0>(BulkOperation<T0> bulk, DbContext context, IEnumerable<object> targetedEntities) where T0 : class
    {
        DispatchBulkSynchronize(context, bulk, targetedEntities);
    }

    /// <summary>
    /// Synchronizes one group of same-type items. There is no graph builder and no stored procedure
    /// branch, and the mappings are built inline as in BulkInsertRows, with identity handling
    /// driven by SynchronizeKeepidentity.
    /// </summary>
    internal static void BulkSynchronizeRecords<T0>(BulkOperation<T0> bulk, DbContext context, List<object> items, bool disableTransaction, Type targetType = null, string targetName = null) where T0 : class
    {
        var operation = bulk;
        if (items.Count == 0)
            return;

        List<string> SchemaName = null;
        var isImportModeAlreadySetup = false;

        if (targetType == null && targetName == null)
        {
            targetType = ObjectContext.GetObjectType(items[0].GetType());
        }

        if (targetName == null)
            targetName = targetType.Name;

        operation.EntityType = targetType;

        var entityModel = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(item => item.Name == targetName);

        // A targetName that is not in the conceptual model throws here.
        if (entityModel == null)
            throw new Exception("Entity not found in model.");

        if (operation.Connection.State == ConnectionState.Closed)
        {
            isImportModeAlreadySetup = true;
            DbContextExtensions.OpenConnection(operation.Connection, context);
        }

        object dataSource;

        if (operation.UseParallel)
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }
            // The parallel path keeps a DataTable so output values can be copied back after the
            // run; IsBulkOperation forbids it.
            dataSource = targetType != null ? DbContextExtensions.ToDataTable<object>(context, items, targetType, false, true) : DbContextExtensions.ToDataTable<object>(context, items, targetName, false, true);
        }
        else
        {
            dataSource = targetType != null ? DbContextExtensions.CreateDataReader<object>(context, items, targetType, null, false, true, SchemaName, false) : DbContextExtensions.CreateDataReaderByName<object>(context, items, targetName, null, false, true, SchemaName, false);
        }

        var addedColumnMappings = false;
        var addedTableName = false;

        // Mappings are built automatically only when the caller configured no mappings, input
        // expressions or input name lists.
        if (operation.ColumnMappings.Count == 0 && operation.ColumnInputExpression == null && operation.ColumnInputOutputExpression == null
            && (operation.ColumnInputNames == null || operation.ColumnInputNames.Count == 0)
            && (operation.ColumnInputOutputNames == null || operation.ColumnInputOutputNames.Count == 0))
        {
            addedColumnMappings = true;

            var mappings = SqlColumnMappings.GetColumnMappings(context, targetName).ToList();
            mappings.ForEach(x => ColumnMappingExtensions.Add(operation.ColumnMappings, x.SourceColumn, x.DestinationColumn));
            // ToDictionary throws if two mappings share a SourceColumn.
            operation.ColumnNameOverrides = mappings.ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);

            if (operation.AllowConcurrency)
            {
                var concurrencyProperties = entityModel.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.IsPartOfConcurrency);
                foreach (var concurrencyProperty in concurrencyProperties)
                {
                    // Every concurrency column is added as a new None-direction mapping, without
                    // looking for an existing mapping to the same column.
                    operation.ColumnMappings.Add(new ColumnMapping<T0>(concurrencyProperty.AccessorPath, concurrencyProperty.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                }
            }

            if (!entityModel.IsTPT || entityModel.BaseType == null)
            {
                var identityColumns = entityModel.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.IsIdentity);
                foreach (var identityColumn in identityColumns)
                {
                    var identityColumnMapped = operation.ColumnMappings.Find(item => item.SourceName == identityColumn.AccessorPath);
                    if (identityColumnMapped != null)
                    {
                        identityColumnMapped.IsIdentity = true;

                        // With AutoMapOutputDirection on and SynchronizeKeepidentity off, a mapped
                        // identity column is switched to Output.
                        if (operation.AutoMapOutputDirection && !operation.SynchronizeKeepidentity)
                        {
                            identityColumnMapped.Direction = ColumnMappingDirectionType.Output;
                        }
                    }
                }
            }

            if (operation.ColumnPrimaryKeyExpression == null && (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0))
            {
                var rootModel = entityModel;
                while (rootModel.BaseType != null)
                {
                    rootModel = rootModel.BaseType;
                }

                // Keys are marked only if every key property of the root type has a mapping.
                if (rootModel.Properties.Where(x => x.IsPrimaryKey).All(y => operation.ColumnMappings.Exists(z => z.SourceName == y.Name)))
                {
                    var primaryKeys = rootModel.Properties.Where(x => x.IsPrimaryKey);
                    foreach (var primaryKey in primaryKeys)
                    {
                        operation.ColumnMappings.Find(item => item.SourceName == primaryKey.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            var mappings = SqlColumnMappings.GetColumnMappings(context, targetName);
            // When the caller supplied mappings, only ColumnNameOverrides is rebuilt from the
            // model.
            operation.ColumnNameOverrides = mappings.ToList().ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);
        }

        var inputDirection = ColumnMappingDirectionType.InputOutput;
        var outputDirection = ColumnMappingDirectionType.Output;

        if (!operation.AutoMapOutputDirection)
        {
            inputDirection = ColumnMappingDirectionType.Input;
            outputDirection = ColumnMappingDirectionType.None;
        }

        if (!entityModel.IsTPT || entityModel.BaseType == null)
        {
            var mapKeys = entityModel.IsTPC || entityModel.IsTPH
                || entityModel.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity");

            if (mapKeys)
            {
                if (entityModel.Key != null)
                {
                    foreach (var keyRef in entityModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        if (mapping != null)
                        {
                            // An Identity key gets outputDirection unless SynchronizeKeepidentity
                            // is set; other keys get inputDirection. Only existing mappings are
                            // changed.
                            mapping.Direction = !operation.SynchronizeKeepidentity && keyRef.Property.StoreGeneratedPattern == "Identity" ? outputDirection : inputDirection;
                        }
                    }
                }
                else
                {
                    // For an inherited key, the root's key properties all get inputDirection, and
                    // missing ones are added with IsMarked set.
                    var rootModel = entityModel.BaseType;
                    while (rootModel.BaseType != null)
                    {
                        rootModel = rootModel.BaseType;
                    }

                    foreach (var keyRef in rootModel.Key.PropertyRefs)
                    {
                        var mapping = operation.ColumnMappings.Find(x => x.SourceName == keyRef.Name);
                        if (mapping != null)
                        {
                            mapping.Direction = inputDirection;
                        }
                        else
                        {
                            operation.ColumnMappings.Add(new ColumnMapping<T0>(keyRef.Name, CollectionHelpers.ResolveColumnName(keyRef.Property.Name, operation), inputDirection) { IsMarked = true });
                        }
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(operation.DestinationTableName))
        {
            addedTableName = true;
            operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (operation.BatchTimeout == 0)
        {
            // A zero BatchTimeout takes the connection timeout and is not reset afterwards.
            operation.BatchTimeout = Math.Max(operation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var saveDataSource = operation.DataSource;

        operation.DataSource = dataSource;
        operation.SuppressErrors = true;
        operation.CaseSensitiveLookup = true;
        DbContextExtensions.AttachBulkOperationLog(operation, context);
        // Post-configuration sees the final mappings, table name and data source. Unlike the
        // insert, merge and update workers, this one has no WarningMessages step before the run.
        BulkMappingState.InvokePostConfiguration(operation);
        operation.BulkSynchronize();
        operation.DataSource = saveDataSource;

        if (isImportModeAlreadySetup)
        {
            DbContextExtensions.CloseOwnedConnection(operation.Connection, context);
        }

        // Copies output values from the DataTable rows back to the items at the same index, using
        // properties found by SourceName on targetType.
        if (operation.UseParallel)
        {
            var datatable = (DataTable)dataSource;
            foreach (var mapping in operation.ColumnMappings)
            {
                if (mapping.Direction == ColumnMappingDirectionType.Output || mapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = targetType.GetProperty(mapping.SourceName, (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

                    for (var i = 0; i < datatable.Rows.Count; i++)
                    {
                        property.SetValue(items[i], datatable.Rows[i][mapping.SourceName], null);
                    }
                }
            }
        }

        if (addedColumnMappings)
        {
            operation.ColumnMappings.Clear();
        }

        if (addedTableName)
        {
            operation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Uses the same split as DispatchBulkInsert, walking TPT hierarchies root-first, with the
    /// groups going to BulkUpdateRecords.
    /// </summary>
    internal static void DispatchBulkUpdate<T0>(DbContext context, BulkOperation<T0> bulk, IEnumerable<object> targetedEntities) where T0 : class
    {
        var operation = bulk;
        var items = ObjectExtensions.ToOptimizedList<object>(targetedEntities, 0);

        if (items.Count == 0)
            return;

        Type entityType;
        if (operation.IsBulkOperation)
        {
            entityType = ObjectContext.GetObjectType(typeof(T0));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(items[0].GetType());
        }

        var entityModel = EdmxMetadataExtensions.GetConceptualEntityType(context, entityType.Name);

        if (operation.IsBulkOperation && (entityModel.IsTPC || entityModel.IsTPH || entityModel.IsTPT))
        {
            throw new Exception(ErrorMessages.UntypedListTpcTphTptMessage);
        }

        if (entityModel.IsTPT)
        {
            foreach (var targetTypeItem in GetEntityTypeHierarchy(context, items))
            {
                var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(y => targetTypeItem.Item1.IsAssignableFrom(ObjectContext.GetObjectType(y.GetType()))), items.Capacity);
                BulkUpdateRecords(operation, context, entities, true, targetTypeItem.Item1, null);
            }
        }
        else
        {
            while (entityModel.BaseType != null)
            {
                entityModel = entityModel.BaseType;
            }

            if (operation.IsBulkOperation)
            {
                // Exactly one type mapping named like T0 must exist in the root set; otherwise the
                // method throws.
                var totalSet = entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.Count(y => typeof(T0).Name == y.EntityType.Name);
                if (totalSet == 1)
                {
                    var entities = ObjectExtensions.ToOptimizedList<object>(items, items.Capacity);
                    BulkUpdateRecords(operation, context, entities, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            { // Subclasses
                entityModel.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(schemaEntityType =>
                {
                    // One update call per type mapping, grouped by runtime type name.
                    var entities = ObjectExtensions.ToOptimizedList<object>(items.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == schemaEntityType.EntityType.Name), items.Capacity);
                    BulkUpdateRecords(operation, context, entities, true, null, null);
                });
            }
        }
    }

    /// <summary>
    /// Public entry that forwards to DispatchBulkUpdate with the operation as the first argument.
    /// </summary>
    public static void InvokeBulkUpdate<T0>(BulkOperation<T0> bulk, DbContext context, IEnumerable<object> targetedEntities) where T0 : class
    {
        DispatchBulkUpdate(context, bulk, targetedEntities);
    }

    /// <summary>
    /// Updates one group of same-type items. It may re-enter through BulkUpdateCast or route to an
    /// update stored procedure; otherwise it configures mappings, marks IsNull-column properties
    /// for conditional update, runs BulkUpdate and resets what it added.
    /// </summary>
    internal static void BulkUpdateRecords<T0>(BulkOperation<T0> bulk, DbContext context, List<object> items, bool disableTransaction, Type targetType = null, string targetName = null) where T0 : class
    {
        var operation = bulk;
        if (items.Count == 0)
            return;

        List<string> SchemaName = null;
        var isImportModeAlreadySetup = false;

        if (targetType == null && targetName == null)
        {
            targetType = ObjectContext.GetObjectType(items[0].GetType());
        }

        if (targetName == null)
            targetName = targetType.Name;

        operation.EntityType = targetType;

        if (operation.IncludeGraphOperationBuilder != null)
        {
            if (targetType != typeof(T0))
            {
                // The generic BulkUpdateCast method is found by its name string and invoked in
                // place of this call when a graph builder is set and the type differs from T0.
                var strongTypeMethod = typeof(PublicInternalBulkOperationManager).GetMethod("BulkUpdateCast", BindingFlags.Static | BindingFlags.Public)
                    .MakeGenericMethod(targetType);
                strongTypeMethod.Invoke(null, new object[] { operation, context, items, disableTransaction, targetType, targetName });
                return;
            }

            operation.IncludeGraphOperationBuilder(operation);
        }

        var entityModel = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(item => item.Name == targetName);

        if (entityModel == null)
            throw new Exception("Entity not found in model.");

        // An update stored procedure mapped for the entity takes the whole group unless
        // DisableStoredProcedure is set; IsBulkOperation makes this branch throw.
        if (!operation.DisableStoredProcedure && entityModel.FunctionMapping != null && entityModel.FunctionMapping.UpdateFunction != null &&
            !string.IsNullOrEmpty(entityModel.FunctionMapping.Update.StoreFunctionName))
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
            }
            StoredProcedureExecutor.UpdateThroughProcedure(operation, context, items, targetType);
            return;
        }

        // Open Connection
        if (operation.Connection.State == ConnectionState.Closed)
        {
            // Opens the connection only if it is closed, and the flag makes this call close it
            // again.
            isImportModeAlreadySetup = true;
            DbContextExtensions.OpenConnection(operation.Connection, context);
        }

        var addedColumnMappings = false;
        var addedTableName = false;

        object dataSource;
        if (operation.UseParallel)
        {
            if (operation.IsBulkOperation)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }
            dataSource = targetType != null ? DbContextExtensions.ToDataTable<object>(context, items, targetType, false, true) : DbContextExtensions.ToDataTable<object>(context, items, targetName, false, true);
        }
        else
        {
            dataSource = targetType != null ? DbContextExtensions.CreateDataReader<object>(context, items, targetType, null, false, true, SchemaName, false) : DbContextExtensions.CreateDataReaderByName<object>(context, items, targetName, null, false, true, SchemaName, false);
        }

        // The result decides whether the mappings are cleared after the run.
        addedColumnMappings = BulkMappingBuilder.ConfigureColumnMappings(operation, context, entityModel, targetName, true, false);

        if (operation.ColumnInputExpression != null || (operation.ColumnInputNames != null && operation.ColumnInputNames.Count > 0))
        {
            if (entityModel.IsTPT)
            {
                // ContinueOnError is set for TPT types with restricted input columns and stays set
                // afterwards.
                operation.ContinueOnError = true;
            }
        }

        // Properties mapped with an IsNull column get FormulaType UpdateIfNotNull on the mapping
        // that targets the same column name; accessors without such a mapping are skipped.
        var isNullColumns = entityModel.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(x => x.UseIsNullColumn);
        foreach (var isNullColumn in isNullColumns)
        {
            var mapping = operation.ColumnMappings.Find(x => x.DestinationName == isNullColumn.ColumnName);
            if (mapping != null)
            {
                mapping.FormulaType = ColumnMappingFormulaType.UpdateIfNotNull;
            }
        }

        // Set table name if required
        if (string.IsNullOrEmpty(operation.DestinationTableName))
        {
            // Derives the table name when none is set, and flags it so it is cleared after the
            // run.
            addedTableName = true;
            operation.DestinationTableName = entityModel.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (operation.BatchTimeout == 0)
        {
            operation.BatchTimeout = Math.Max(operation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var databackup = operation.DataSource;

        operation.DataSource = dataSource;
        operation.SuppressErrors = true;
        operation.CaseSensitiveLookup = true;
        DbContextExtensions.AttachBulkOperationLog(operation, context);
        BulkMappingState.InvokePostConfiguration(operation);

        // If no key names are set but WarningMessages holds entries after post-configuration,
        // those entries become the key names and HasOutputs is set.
        if (operation.ColumnPrimaryKeyNames == null || operation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (operation.WarningMessages != null && operation.WarningMessages.Count > 0)
            {
                operation.ColumnPrimaryKeyNames = new List<string>();
                operation.ColumnPrimaryKeyNames.AddRange(operation.WarningMessages);
                operation.WarningMessages = null;
                operation.HasOutputs = true;
            }
        }

        operation.BulkUpdate();
        operation.DataSource = databackup;

        if (isImportModeAlreadySetup)
        {
            DbContextExtensions.CloseOwnedConnection(operation.Connection, context);
        }

        // Cleanup runs before the copy-back below, so when this call built the mappings the list
        // is already empty, and the copy-back only sees mappings the caller configured.
        if (addedColumnMappings)
        {
            operation.ColumnMappings.Clear();
        }

        if (addedTableName)
        {
            operation.DestinationTableName = "";
        }

        // Copies Output and InputOutput values from DataTable row i into items[i] through
        // reflection on targetType.
        if (operation.UseParallel)
        {
            var datatable = (DataTable)dataSource;
            foreach (var mapping in operation.ColumnMappings)
            {
                if (mapping.Direction == ColumnMappingDirectionType.Output || mapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = targetType.GetProperty(mapping.SourceName, (BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));

                    for (var i = 0; i < datatable.Rows.Count; i++)
                    {
                        property.SetValue(items[i], datatable.Rows[i][mapping.SourceName], null);
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Returns each distinct model entity type of the items together with its mapped base types,
    ///     ordered from the root type down, without duplicates.
    /// </summary>
    internal static List<Tuple<Type, SchemaEntityType>> GetEntityTypeHierarchy<T0>(DbContext context, List<T0> items) where T0 : class
    {
        // Collects the distinct runtime entity types of the items, with proxy types mapped to
        // their entity types.
        var entityTypes = ObjectExtensions.ToOptimizedList<Type>(items.Select(x => ObjectContext.GetObjectType(x.GetType())).Distinct(), items.Capacity);
        var model = DbContextExtensions.GetModel(context);
        var hierarchy = new List<Tuple<Type, SchemaEntityType>>();
        var addedTypes = new HashSet<Type>();

        foreach (var entityType in entityTypes)
        {
            var currentType = entityType;
            var typeChain = new List<Tuple<Type, SchemaEntityType>>();

            do
            {
                // Walks the base-type chain up to object and keeps only types whose name is a
                // conceptual entity type; unmapped classes in between, and object itself, are
                // skipped. The lookup is by short name.
                if (DbContextExtensions.GetModel(context).ConceptualModel.Index_EntityTypes_Name.ContainsKey(currentType.Name))
                {
                    typeChain.Add(new Tuple<Type, SchemaEntityType>(currentType, model.ConceptualModel.Index_EntityTypes_Name[currentType.Name]));
                }
                currentType = currentType.BaseType;
            } while (currentType != null);

            // Reverses the chain to root-first, so Dog deriving from Animal, which derives from
            // object, yields [Animal, Dog].
            typeChain.Reverse();

            foreach (var typeEntry in typeChain)
            {
                // addedTypes keeps each type only once across all chains, so a shared base is
                // added with the first item type that reaches it. Example: if Dog comes before Cat
                // in entityTypes and both derive from Animal, the result is [Animal, Dog, Cat].
                if (!addedTypes.Contains(typeEntry.Item1))
                {
                    addedTypes.Add(typeEntry.Item1);
                    hierarchy.Add(typeEntry);
                }
            }
        }

        return hierarchy;
    }
}
