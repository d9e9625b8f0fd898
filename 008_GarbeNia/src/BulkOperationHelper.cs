using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Holds no fields of its own. All working state lives on the BulkOperation&lt;T&gt; passed in,
/// which every method mutates and then partly resets. Because the TypeGraph methods feed several
/// groups through one instance in a loop, each MappedEntities call must undo what it added, or the
/// next group inherits the wrong table name and mappings.
/// </summary>
internal class BulkOperationHelper
{
    /// <summary>
    /// Splits the entities by mapped type and passes each group to InsertMappedEntities. Despite
    /// the name, that method ends in BulkDelete or FunctionBulkOperations.ExecuteDelete, so this
    /// graph walk drives a delete.
    /// </summary>
    internal static void InsertTypeGraph<T>(DbContext context, BulkOperation<T> bulkOperation, IEnumerable<object> entities)
        where T : class
    {
        // Materializes the sequence once, because it is counted, indexed at [0] and filtered
        // several times below; a lazy sequence would otherwise be enumerated repeatedly.
        var entityObjectList = ObjectConversionExtensions.ToListOptimized(entities, 0);

        // Empty input returns before any metadata lookup or connection work. This also guarantees
        // that entityObjectList[0] below exists.
        if (entityObjectList.Count == 0)
            return;

        Type entityType;

        // With TruncateFirst the type comes from T; otherwise it comes from the first element's
        // runtime type. GetObjectType maps a change-tracking proxy type back to its entity type,
        // so a proxy of Order still resolves to the model name "Order".
        if (bulkOperation.TruncateFirst)
        {
            entityType = ObjectContext.GetObjectType(typeof(T));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(entityObjectList[0].GetType());
        }

        // The lookup uses Type.Name only, so the namespace plays no part in matching the model
        // entity.
        var item = EntityMetadataLocator.GetEntityType(context, entityType.Name);

        // TruncateFirst is allowed only for entities that use no TPC, TPH or TPT mapping. Any
        // inheritance mapping throws before any rows are sent.
        if (bulkOperation.TruncateFirst)
        {
            if (item.IsTPC || item.IsTPH || item.IsTPT)
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceTpcMessage);
            }
        }

        // Table-per-type: each level of the hierarchy has its own table, so each level gets its
        // own call with its own destination.
        if (item.IsTPT)
        {
            // GetEntityTypeMappings returns base types before derived ones. Reverse makes this
            // loop run derived-first. For example, Animal then Dog becomes Dog then Animal.
            var typeList = GetEntityTypeMappings(context, entityObjectList);
            typeList.Reverse();

            foreach (var subType in typeList)
            {
                // IsAssignableFrom lets a derived object join the group of every ancestor type. A
                // Dog instance is therefore sent with the Dog group and again with the Animal
                // group, once for each level's table.
                var subEntityObjectList = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(x => subType.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), entityObjectList.Capacity);

                // Passes the level's type name as destinationTableName and null as currentType. In
                // InsertMappedEntities, currentType then stays null, so the data source is built
                // by name and EntityType is set to null.
                InsertMappedEntities(bulkOperation, context, subEntityObjectList, true, null, subType.Item1.Name);
            }

            // Stops here so the TPT groups are not processed again by the entity-set grouping
            // below.
            return;
        }

        // Walks to the root of the model hierarchy, because the entity set and its related
        // mappings belong to the root type.
        while (item.BaseType != null)
        {
            item = item.BaseType;
        }

        if (bulkOperation.TruncateFirst)
        {
            // Under TruncateFirst the whole list is sent as one group. This requires exactly one
            // related set mapping whose name equals typeof(T).Name; zero or several matches throw.
            var children = item.EntitySet.EntitySetMapping.RelatedEntitySetMappings;

            if (children.Where(x => typeof(T).Name == x.Name).Count() == 1)
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList, entityObjectList.Capacity);

                InsertMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            }
            else
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceMessage);
            }
        }
        else
        {
            // Groups entities by the exact unproxied runtime type name of each related mapping. An
            // object whose type name matches no mapping is never sent. Groups that come out empty
            // return at once in InsertMappedEntities.
            item.EntitySet.EntitySetMapping.RelatedEntitySetMappings.ForEach(x =>
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(y =>
                    ObjectContext.GetObjectType(y.GetType()).Name == x.Name), entityObjectList.Capacity);

                InsertMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            });
        }
    }

    /// <summary>
    /// Same as InsertTypeGraph with the context and operation parameters in the other order.
    /// </summary>
    internal static void InsertTypeGraphSwapped<T>(BulkOperation<T> bulkOperation, DbContext context, IEnumerable<object> entities)
        where T : class
    {
        InsertTypeGraph(context, bulkOperation, entities);
    }

    /// <summary>
    /// Sends one homogeneous group through the shared operation and ends with BulkDelete. The
    /// exception is a model entity with a mapped delete function, which goes through
    /// FunctionBulkOperations.ExecuteDelete unless DisableStoredProcedure is set. Mappings and the
    /// table name are filled only where the caller left them empty, and are reset afterwards.
    /// </summary>
    internal static void InsertMappedEntities<T>(BulkOperation<T> bulkOperation, DbContext context, List<object> entities, bool isBulkAll, Type currentType = null, string destinationTableName = null)
        where T : class
    {
        if (entities.Count == 0)
            return;

        List<string> columnPrimaryKeyNamesPrivate = null;
        // Records whether this call opened the connection, so that only a connection it opened is
        // closed at the end.
        bool connectionOpened = false;

        // When neither a type nor a table name is given, the type is taken from the first entity.
        // When only a table name is given, currentType stays null and the name-based builders are
        // used below.
        if (currentType == null)
        {
            if (destinationTableName == null)
            {
                currentType = ObjectContext.GetObjectType(entities[0].GetType());
            }
        }

        // Reached with a non-null currentType whenever destinationTableName was null, because the
        // block above has just filled it in that case.
        if (destinationTableName == null)
        {
            destinationTableName = currentType.Name;
        }

        bulkOperation.EntityType = currentType;

        // Resolves the conceptual entity by exact name, and throws when the model has no entity
        // with that name.
        var entity = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == destinationTableName);
        if (entity == null)
        {
            throw new Exception("Entity not found in model.");
        }

        // A mapped delete function with a non-empty store function name sends the group to the
        // stored-procedure path. That path returns before any connection handling, data source or
        // mapping setup, and cannot be combined with TruncateFirst.
        if (!bulkOperation.DisableStoredProcedure && entity.FunctionMapping != null && entity.FunctionMapping.DeleteFunction != null && !string.IsNullOrEmpty(entity.FunctionMapping.Delete.StoreFunctionName))
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedFunctionMappingMessage);
            }

            FunctionBulkOperations.ExecuteDelete(bulkOperation, context, entities, currentType);
            return;
        }

        // Opens only a closed connection. A connection the caller already opened is left as it is
        // and is not closed afterwards.
        if (bulkOperation.Connection.State == ConnectionState.Closed)
        {
            connectionOpened = true;
            DbContextExtensions.EnsureOpenAndAssign(bulkOperation.Connection, context);
        }

        object dataSource;

        // Parallel mode needs a DataTable rather than a streaming reader, and refuses
        // TruncateFirst. The currentType-or-name choice matches how the type was resolved above.
        if (bulkOperation.UseParallel)
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedParallelMessage);
            }

            dataSource = currentType != null ? context.ToDataTable(entities, currentType, true, true) : context.ToDataTable(entities, destinationTableName, true, true);
        }
        else
        {
            dataSource = currentType != null ? DbContextExtensions.BuildDataReader(context, entities, currentType, null, true, true, columnPrimaryKeyNamesPrivate, false) : DbContextExtensions.BuildDataReaderByName(context, entities, destinationTableName, null, true, true, columnPrimaryKeyNamesPrivate, false);
        }

        var isColumnMappingAdded = false;
        var destinationTableNameUsed = false;

        // Default mappings are built only when the caller configured none of the five column
        // options: explicit mappings, input or input-output expressions, or input or input-output
        // name lists. Any one of these suppresses the whole default setup.
        if (bulkOperation.ColumnMappings.Count == 0
            && bulkOperation.ColumnInputExpression == null
            && bulkOperation.ColumnInputOutputExpression == null
            && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count == 0)
            && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count == 0))
        {
            isColumnMappingAdded = true;
            // Every default source/destination pair becomes a mapping and is also kept in
            // DefaultColumnMappings. ToDictionary throws if two defaults share a SourceColumn.
            var columnMappingList = ColumnMappingReader.GetColumnListDefaultMapping(context, destinationTableName).ToList();
            columnMappingList.ForEach(x => bulkOperation.ColumnMappings.Add(x.SourceColumn, x.DestinationColumn));
            bulkOperation.DefaultColumnMappings = columnMappingList.ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);

            // Each concurrency-token column is flagged on its existing mapping, and a plain Input
            // mapping is widened to InputOutput. A token column with no mapping is added with
            // direction None, so it is known to the operation without being sent or read back.
            if (bulkOperation.AllowConcurrency)
            {
                foreach (var row in entity.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.IsConcurrencyToken))
                {
                    var columnMappingPk = bulkOperation.ColumnMappings.FirstOrDefault(x => x.DestinationName == row.ColumnName);

                    if (columnMappingPk != null)
                    {
                        columnMappingPk.IsConcurrencyColumn = true;

                        if (columnMappingPk.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMappingPk.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.AccessorPath, row.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                    }
                }
            }

            // True for any non-TPT entity and for the root of a TPT hierarchy. Identity flags are
            // set by matching the accessor path to the mapping's SourceName.
            if (!entity.IsTPT || entity.BaseType == null)
            {
                // TPT not has column identity
                foreach (var row in entity.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.IsIdentity))
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.AccessorPath);
                    if (columnMapping != null)
                    {
                        columnMapping.IsIdentity = true;
                    }
                }
            }

            // A caller-supplied primary key expression or key name list takes precedence, so key
            // flags are inferred only when neither is set.
            if (bulkOperation.ColumnPrimaryKeyExpression != null || (bulkOperation.ColumnPrimaryKeyNames != null && bulkOperation.ColumnPrimaryKeyNames.Count > 0))
            {
                // Will use the default behavior
            }
            else
            {
                // Keys are declared on the root entity, so the walk climbs BaseType to the top
                // before reading key properties.
                var entityKey = entity;

                while (entityKey.BaseType != null)
                {
                    entityKey = entityKey.BaseType;
                }

                // All-or-nothing rule: keys are flagged only if every key property has a mapping.
                // With keys {Id, TenantId} and only Id mapped, no mapping is flagged.
                if (entityKey.Properties.Where(p => p.IsPrimaryKey).All(y => bulkOperation.ColumnMappings.Exists(x => x.SourceName == y.Name)))
                {
                    foreach (var x in entityKey.Properties.Where(p => p.IsPrimaryKey))
                    {
                        bulkOperation.ColumnMappings.Find(p => p.SourceName == x.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            // With caller-defined mappings, ColumnMappings is left untouched and only the default
            // name dictionary is recorded.
            var columnMappingList = ColumnMappingReader.GetColumnListDefaultMapping(context, destinationTableName);
            bulkOperation.DefaultColumnMappings = columnMappingList.ToList().ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);
        }

        // An empty destination table name is filled from the store entity set and marked for
        // reset. Otherwise the next group in the loop would reuse this group's table.
        if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
        {
            destinationTableNameUsed = true;
            bulkOperation.DestinationTableName = entity.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // A zero BatchTimeout takes the connection timeout. For example, 0 with a
        // ConnectionTimeout of 15 becomes 15. Math.Max keeps 0 only if the connection timeout is
        // also 0.
        if (bulkOperation.BatchTimeout == 0)
        {
            bulkOperation.BatchTimeout = Math.Max(bulkOperation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        // The caller's DataSource is saved so the temporary reader or table can be swapped in and
        // the original put back after the run.
        var oldDataSource = bulkOperation.DataSource;

        bulkOperation.DataSource = dataSource;
        bulkOperation.IsFromDbContext = true;
        bulkOperation.MatchCase = true;
        // Context options and post-configuration are applied after all mapping and table setup, so
        // they see the final configuration.
        DbContextExtensions.ApplyContextOptions(bulkOperation, context);
        BulkOperationContext.ApplyPostConfiguration(bulkOperation);

        bulkOperation.BulkDelete();

        // The restore, close and cleanup steps below are not in a finally block. If the operation
        // throws, the swapped data source, the open connection and the added mappings stay on the
        // instance.
        bulkOperation.DataSource = oldDataSource;

        if (connectionOpened)
        {
            DbContextExtensions.CloseIfNeeded(bulkOperation.Connection, context);
        }

        // Clears only mappings this call generated. Otherwise the next group would see a non-empty
        // ColumnMappings and skip its own defaults. Empty string resets a table name this call
        // chose.
        if (isColumnMappingAdded)
        {
            bulkOperation.ColumnMappings.Clear();
        }

        if (destinationTableNameUsed)
        {
            bulkOperation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Same grouping as InsertTypeGraph, feeding InsertMappedEntitiesWithOutput, with three
    /// differences. It forwards includeChildList, it passes the level's Type rather than its name,
    /// and TPT levels run base-first without the Reverse.
    /// </summary>
    internal static void InsertTypeGraphWithOutput<T>(DbContext context, BulkOperation<T> bulkOperation, IEnumerable<object> entities, List<object> includeChildList = null)
        where T : class
    {
        var entityObjectList = ObjectConversionExtensions.ToListOptimized(entities, 0);

        if (entityObjectList.Count == 0)
            return;

        Type entityType;

        if (bulkOperation.TruncateFirst)
        {
            entityType = ObjectContext.GetObjectType(typeof(T));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(entityObjectList[0].GetType());
        }

        var item = EntityMetadataLocator.GetEntityType(context, entityType.Name);

        if (bulkOperation.TruncateFirst)
        {
            if (item.IsTPC || item.IsTPH || item.IsTPT)
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceTpcMessage);
            }
        }

        if (item.IsTPT)
        {
            // Kept in base-before-derived order. For Animal and Dog, the Animal table is written
            // before the Dog table.
            var typeList = GetEntityTypeMappings(context, entityObjectList);

            foreach (var subType in typeList)
            {
                var subEntityObjectList = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(x => subType.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), entityObjectList.Capacity);

                // Passing the Type lets the callee derive the table name from it and keep a
                // non-null currentType for reflection and write-back.
                InsertMappedEntitiesWithOutput(bulkOperation, context, subEntityObjectList, true, includeChildList, subType.Item1, null);
            }

            return;
        }

        while (item.BaseType != null)
        {
            item = item.BaseType;
        }

        if (bulkOperation.TruncateFirst)
        {
            // As in InsertTypeGraph: TruncateFirst requires exactly one related set mapping named
            // after T, else it throws.
            var children = item.EntitySet.EntitySetMapping.RelatedEntitySetMappings;

            if (children.Where(x => typeof(T).Name == x.Name).Count() == 1)
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList, entityObjectList.Capacity);

                InsertMappedEntitiesWithOutput(bulkOperation, context, entityObjectListBulk, true, includeChildList, null, null);
            }
            else
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceMessage);
            }
        }
        else
        {
            // Each related mapping gets the entities whose exact unproxied type name matches it.
            item.EntitySet.EntitySetMapping.RelatedEntitySetMappings.ForEach(x =>
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(y =>
                    ObjectContext.GetObjectType(y.GetType()).Name == x.Name), entityObjectList.Capacity);

                InsertMappedEntitiesWithOutput(bulkOperation, context, entityObjectListBulk, true, includeChildList, null, null);
            });
        }
    }

    /// <summary>
    /// Reorders arguments and forwards includeChildList unchanged.
    /// </summary>
    public static void InsertTypeGraphWithOutputSwapped<T>(BulkOperation<T> bulkOperation, DbContext context, IEnumerable<object> entities, List<object> includeChildList = null)
        where T : class
    {
        InsertTypeGraphWithOutput(context, bulkOperation, entities, includeChildList);
    }

    /// <summary>
    /// Bulk inserts one homogeneous group. Key columns get output directions so generated values
    /// can flow back. In parallel mode, Output and InputOutput columns are copied from the
    /// DataTable into the entity objects after the insert.
    /// </summary>
    internal static void InsertMappedEntitiesWithOutput<T>(BulkOperation<T> bulkOperation, DbContext context, List<object> entities, bool isBulkAll, List<object> includeChildList = null, Type currentType = null, string destinationTableName = null)
        where T : class
    {
        if (entities.Count == 0)
            return;

        List<string> columnPrimaryKeyNamesPrivate = null;
        bool connectionOpened = false;

        if (currentType == null)
        {
            if (destinationTableName == null)
            {
                currentType = ObjectContext.GetObjectType(entities[0].GetType());
            }
        }

        if (destinationTableName == null)
        {
            destinationTableName = currentType.Name;
        }

        bulkOperation.EntityType = currentType;

        // With an include-graph builder, a group whose type differs from T is sent through
        // BulkInsertCast, closed over currentType by reflection, and this call returns. Only a
        // group of type T runs the builder on this operation.
        if (bulkOperation.IncludeGraphOperationBuilder != null)
        {
            if (currentType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkInsertCast", BindingFlags.Public | BindingFlags.Static);
                method.MakeGenericMethod(currentType).Invoke(null, new object[] { bulkOperation, context, entities, isBulkAll, includeChildList, currentType, destinationTableName });
                return;
            }

            bulkOperation.IncludeGraphOperationBuilder.Invoke(bulkOperation);
        }

        var entity = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == destinationTableName);
        if (entity == null)
        {
            throw new Exception("Entity not found in model.");
        }

        // A mapped insert function with a non-empty store name sends the group to
        // FunctionBulkOperations.ExecuteInsert. That path returns before any connection or mapping
        // work, and is refused under TruncateFirst.
        if (!bulkOperation.DisableStoredProcedure && entity.FunctionMapping != null && entity.FunctionMapping.InsertFunction != null && !string.IsNullOrEmpty(entity.FunctionMapping.Insert.StoreFunctionName))
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedFunctionMappingMessage);
            }

            FunctionBulkOperations.ExecuteInsert(bulkOperation, context, entities, currentType);
            return;
        }

        if (bulkOperation.Connection.State == ConnectionState.Closed)
        {
            connectionOpened = true;
            DbContextExtensions.EnsureOpenAndAssign(bulkOperation.Connection, context);
        }

        object dataSource;

        if (bulkOperation.UseParallel)
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedParallelMessage);
            }

            // The parallel DataTable and the reader both receive includeChildList. The reader also
            // receives InternalOptions.SkipInsertForInternalFeatures.
            dataSource = currentType != null ? DbContextExtensions.BuildDataTable(context, entities, currentType, includeChildList, false, true) : DbContextExtensions.BuildDataTableByName(context, entities, destinationTableName, includeChildList, false, true);
        }
        else
        {
            dataSource = currentType != null ? DbContextExtensions.BuildDataReader(context, entities, currentType, includeChildList, false, true, columnPrimaryKeyNamesPrivate, bulkOperation.InternalOptions.SkipInsertForInternalFeatures) : DbContextExtensions.BuildDataReaderByName(context, entities, destinationTableName, includeChildList, false, true, columnPrimaryKeyNamesPrivate, bulkOperation.InternalOptions.SkipInsertForInternalFeatures);
        }

        var destinationTableNameUsed = false;
        // Returns whether default mappings were added here. That result decides whether
        // ColumnMappings is cleared at the end.
        var isColumnMappingAdded = ColumnMappingBuilder2.AddDefaultColumnMappings(bulkOperation, context, entity, destinationTableName, false, true);

        // With AutoMapOutputDirection on, keys are sent and read back (InputOutput) and identity
        // keys are only read back (Output). With it off, keys are input only and identity keys get
        // None.
        ColumnMappingDirectionType keyDirection = ColumnMappingDirectionType.InputOutput;
        ColumnMappingDirectionType identityKeyDirection = ColumnMappingDirectionType.Output;

        if (!bulkOperation.AutoMapOutputDirection)
        {
            keyDirection = ColumnMappingDirectionType.Input;
            identityKeyDirection = ColumnMappingDirectionType.None;
        }

        // Key directions are set only for non-TPT entities or the TPT root, and only when the
        // entity uses TPC or TPH or has an identity key. A plain entity with a client-assigned key
        // skips this block.
        if ((!entity.IsTPT || entity.BaseType == null)
            && (entity.IsTPC || entity.IsTPH || (entity.Key != null && entity.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity"))))
        {
            if (entity.Key != null)
            {
                // Every key property of this entity gets keyDirection, identity or not. A key with
                // no mapping is added as a bypassed mapping, with its column name from
                // ColumnNameBuilder.
                foreach (var row in entity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        columnMapping.Direction = keyDirection;
                    }
                    else
                    {
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.Name, ColumnNameBuilder.ConvertToDbName(row.Property.Name, bulkOperation), keyDirection) { IsBypassed = true });
                    }
                }

                // Repeats the outer TPT test before flagging identity columns by property name, so
                // a derived TPT level is never marked.
                if (!entity.IsTPT || entity.BaseType == null)
                {
                    foreach (var property in entity.Properties)
                    {
                        if (property.StoreGeneratedPattern == "Identity")
                        {
                            var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == property.Name);
                            if (columnMapping != null)
                            {
                                columnMapping.IsIdentity = true;
                            }
                        }
                    }
                }

                // Key flags are inferred only when this call generated the mappings and the caller
                // set no key expression or key names. As before, the flags are set only if every
                // root key property is mapped.
                if (isColumnMappingAdded
                    && bulkOperation.ColumnPrimaryKeyExpression == null
                    && (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0))
                {
                    var entityKey = entity;

                    while (entityKey.BaseType != null)
                    {
                        entityKey = entityKey.BaseType;
                    }

                    if (entityKey.Properties.Where(p => p.IsPrimaryKey).All(y => bulkOperation.ColumnMappings.Exists(x => x.SourceName == y.Name)))
                    {
                        foreach (var x in entityKey.Properties.Where(p => p.IsPrimaryKey))
                        {
                            bulkOperation.ColumnMappings.Find(p => p.SourceName == x.Name).IsPrimaryKey = true;
                        }
                    }
                }
            }
            else
            {
                // Reached when the entity declares no key itself, as with a derived TPH or TPC
                // type, so the key comes from the root of its hierarchy.
                var baseEntity = entity.BaseType;

                while (baseEntity.BaseType != null)
                {
                    baseEntity = baseEntity.BaseType;
                }

                // Each key gets keyDirection unless it is an identity, which gets
                // identityKeyDirection. For example, an identity Id with AutoMapOutputDirection on
                // becomes Output, and is read back but never sent.
                foreach (var row in baseEntity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        columnMapping.Direction = row.Property.StoreGeneratedPattern != "Identity" ? keyDirection : identityKeyDirection;
                    }
                    else
                    {
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.Name, ColumnNameBuilder.ConvertToDbName(row.Property.Name, bulkOperation), row.Property.StoreGeneratedPattern != "Identity" ? keyDirection : identityKeyDirection) { IsBypassed = true });
                    }
                }

                // Identity flags are taken from the root entity's properties, because the derived
                // type here declares no key of its own.
                foreach (var property in baseEntity.Properties)
                {
                    if (property.StoreGeneratedPattern == "Identity")
                    {
                        var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == property.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.IsIdentity = true;
                        }
                    }
                }

                if (isColumnMappingAdded
                    && bulkOperation.ColumnPrimaryKeyExpression == null
                    && (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0))
                {
                    if (baseEntity.Properties.Where(p => p.IsPrimaryKey).All(y => bulkOperation.ColumnMappings.Exists(x => x.SourceName == y.Name)))
                    {
                        foreach (var x in baseEntity.Properties.Where(p => p.IsPrimaryKey))
                        {
                            bulkOperation.ColumnMappings.Find(p => p.SourceName == x.Name).IsPrimaryKey = true;
                        }
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
        {
            destinationTableNameUsed = true;
            bulkOperation.DestinationTableName = entity.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (bulkOperation.BatchTimeout == 0)
        {
            bulkOperation.BatchTimeout = Math.Max(bulkOperation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var oldDataSource = bulkOperation.DataSource;

        bulkOperation.DataSource = dataSource;
        bulkOperation.IsFromDbContext = true;
        bulkOperation.MatchCase = true;
        DbContextExtensions.ApplyContextOptions(bulkOperation, context);
        BulkOperationContext.ApplyPostConfiguration(bulkOperation);

        // When no key names are configured, a non-empty ColumnList40 is moved into
        // ColumnPrimaryKeyNames and then nulled, so the move happens once per instance. IsFlagged
        // is set alongside it.
        if (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (bulkOperation.ColumnList40 != null && bulkOperation.ColumnList40.Count > 0)
            {
                bulkOperation.ColumnPrimaryKeyNames = new List<string>();
                bulkOperation.ColumnPrimaryKeyNames.AddRange(bulkOperation.ColumnList40);

                bulkOperation.ColumnList40 = null;

                bulkOperation.IsFlagged = true;
            }
        }

        // Runs the insert with the fully configured operation and the temporary data source.
        bulkOperation.BulkInsert();

        bulkOperation.DataSource = oldDataSource;

        if (connectionOpened)
        {
            DbContextExtensions.CloseIfNeeded(bulkOperation.Connection, context);
        }

        // Parallel write-back: for each Output or InputOutput mapping, row i of the DataTable is
        // assigned to entities[i]. This relies on the table rows keeping the order of the entity
        // list. The copy runs before ColumnMappings is cleared below, since it iterates those
        // mappings.
        if (bulkOperation.UseParallel)
        {
            var dataTable = (DataTable)dataSource;

            foreach (var column in bulkOperation.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output || column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    // NonPublic is included in the binding flags, so properties that are not
                    // public are also found and written.
                    var property = currentType.GetProperty(column.SourceName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        property.SetValue(entities[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        if (isColumnMappingAdded)
        {
            bulkOperation.ColumnMappings.Clear();
        }

        if (destinationTableNameUsed)
        {
            bulkOperation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Same type grouping as InsertTypeGraphWithOutput, feeding MergeMappedEntities. TPT levels run
    /// base-first and receive the level's Type.
    /// </summary>
    internal static void MergeTypeGraph<T>(DbContext context, BulkOperation<T> bulkOperation, IEnumerable<object> entities)
        where T : class
    {
        var entityObjectList = ObjectConversionExtensions.ToListOptimized(entities, 0);

        if (entityObjectList.Count == 0)
            return;

        Type entityType;

        if (bulkOperation.TruncateFirst)
        {
            entityType = ObjectContext.GetObjectType(typeof(T));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(entityObjectList[0].GetType());
        }

        var item = EntityMetadataLocator.GetEntityType(context, entityType.Name);

        if (bulkOperation.TruncateFirst)
        {
            // Under TruncateFirst, any inheritance mapping throws before any grouping.
            if (item.IsTPC || item.IsTPH || item.IsTPT)
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceTpcMessage);
            }
        }

        if (item.IsTPT)
        {
            var typeList = GetEntityTypeMappings(context, entityObjectList);

            foreach (var subType in typeList)
            {
                var subEntityObjectList = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(x => subType.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), entityObjectList.Capacity);

                MergeMappedEntities(bulkOperation, context, subEntityObjectList, true, subType.Item1, null);
            }

            return;
        }

        while (item.BaseType != null)
        {
            item = item.BaseType;
        }

        if (bulkOperation.TruncateFirst)
        {
            // One group with all entities, allowed only when exactly one related mapping is named
            // after T.
            var children = item.EntitySet.EntitySetMapping.RelatedEntitySetMappings;

            if (children.Where(x => typeof(T).Name == x.Name).Count() == 1)
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList, entityObjectList.Capacity);

                MergeMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            }
            else
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceMessage);
            }
        }
        else
        {
            // Groups by exact unproxied type name per related mapping. Unmatched objects are
            // skipped.
            item.EntitySet.EntitySetMapping.RelatedEntitySetMappings.ForEach(x =>
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(y =>
                    ObjectContext.GetObjectType(y.GetType()).Name == x.Name), entityObjectList.Capacity);

                MergeMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            });
        }
    }

    /// <summary>
    /// Reorders arguments only.
    /// </summary>
    public static void MergeTypeGraphSwapped<T>(BulkOperation<T> bulkOperation, DbContext context, IEnumerable<object> entities)
        where T : class
    {
        MergeTypeGraph(context, bulkOperation, entities);
    }

    /// <summary>
    /// Bulk merges one homogeneous group. It has no stored-procedure branch, so function mappings
    /// are not consulted. Identity keys are read back unless MergeKeepIdentity is set, and parallel
    /// mode copies outputs into the entities afterwards.
    /// </summary>
    internal static void MergeMappedEntities<T>(BulkOperation<T> bulkOperation, DbContext context, List<object> entities, bool isBulkAll, Type currentType = null, string destinationTableName = null)
        where T : class
    {
        if (entities.Count == 0)
            return;

        List<string> columnPrimaryKeyNamesPrivate = null;
        bool connectionOpened = false;

        if (currentType == null)
        {
            if (destinationTableName == null)
            {
                currentType = ObjectContext.GetObjectType(entities[0].GetType());
            }
        }

        if (destinationTableName == null)
        {
            destinationTableName = currentType.Name;
        }

        bulkOperation.EntityType = currentType;

        // With an include-graph builder, a group of another type goes through BulkMergeCast for
        // currentType and returns. A group of type T applies the builder here.
        if (bulkOperation.IncludeGraphOperationBuilder != null)
        {
            if (currentType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkMergeCast", BindingFlags.Public | BindingFlags.Static);
                method.MakeGenericMethod(currentType).Invoke(null, new object[] { bulkOperation, context, entities, isBulkAll, currentType, destinationTableName });
                return;
            }

            bulkOperation.IncludeGraphOperationBuilder.Invoke(bulkOperation);
        }

        var entity = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == destinationTableName);
        if (entity == null)
        {
            throw new Exception("Entity not found in model.");
        }

        if (bulkOperation.Connection.State == ConnectionState.Closed)
        {
            connectionOpened = true;
            DbContextExtensions.EnsureOpenAndAssign(bulkOperation.Connection, context);
        }

        object dataSource;

        if (bulkOperation.UseParallel)
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedParallelMessage);
            }

            // The parallel DataTable and the reader are built with the same flags as for update
            // and synchronize.
            dataSource = currentType != null ? context.ToDataTable(entities, currentType, false, true) : context.ToDataTable(entities, destinationTableName, false, true);
        }
        else
        {
            dataSource = currentType != null ? DbContextExtensions.BuildDataReader(context, entities, currentType, null, false, true, columnPrimaryKeyNamesPrivate, false) : DbContextExtensions.BuildDataReaderByName(context, entities, destinationTableName, null, false, true, columnPrimaryKeyNamesPrivate, false);
        }

        var destinationTableNameUsed = false;
        // Adds default mappings if the caller configured none, and reports whether it did so for
        // the cleanup below.
        var isColumnMappingAdded = ColumnMappingBuilder2.AddDefaultColumnMappings(bulkOperation, context, entity, destinationTableName, false, false);

        // When the caller restricts the input columns on a TPT entity, ContinueOnError is switched
        // on. It is never reset here, so it stays on for later groups and calls.
        if (bulkOperation.ColumnInputExpression != null || (bulkOperation.ColumnInputNames != null && bulkOperation.ColumnInputNames.Count > 0))
        {
            if (entity.IsTPT)
            {
                bulkOperation.ContinueOnError = true;
            }
        }

        // AutoMapOutputDirection on: keys InputOutput, identity keys Output. Off: keys Input,
        // identity keys None.
        ColumnMappingDirectionType mergeDirection = ColumnMappingDirectionType.InputOutput;
        ColumnMappingDirectionType mergeKeyDirection = ColumnMappingDirectionType.Output;

        if (!bulkOperation.AutoMapOutputDirection)
        {
            mergeDirection = ColumnMappingDirectionType.Input;
            mergeKeyDirection = ColumnMappingDirectionType.None;
        }

        // Runs only for non-TPT entities or the TPT root, and only when the entity uses TPC or TPH
        // or has an identity key.
        if ((!entity.IsTPT || entity.BaseType == null)
            && (entity.IsTPC || entity.IsTPH || entity.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity")))
        {
            if (entity.Key != null)
            {
                foreach (var row in entity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        // An identity key gets mergeKeyDirection unless MergeKeepIdentity is set,
                        // in which case it is sent like any key. Example with
                        // AutoMapOutputDirection on: Id is Output by default and InputOutput with
                        // MergeKeepIdentity. Key properties without a mapping are left unmapped in
                        // this branch.
                        columnMapping.Direction = !bulkOperation.MergeKeepIdentity && row.Property.StoreGeneratedPattern == "Identity" ? mergeKeyDirection : mergeDirection;
                    }
                }
            }
            else // FOR TPH and TPC
            {
                var baseEntity = entity.BaseType;

                while (baseEntity.BaseType != null)
                {
                    baseEntity = baseEntity.BaseType;
                }

                // Every root key gets mergeDirection, identity or not, and a missing mapping is
                // added as a bypassed column.
                foreach (var row in baseEntity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        columnMapping.Direction = mergeDirection;
                    }
                    else
                    {
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.Name, ColumnNameBuilder.ConvertToDbName(row.Property.Name, bulkOperation), mergeDirection) { IsBypassed = true });
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
        {
            destinationTableNameUsed = true;
            bulkOperation.DestinationTableName = entity.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (bulkOperation.BatchTimeout == 0)
        {
            bulkOperation.BatchTimeout = Math.Max(bulkOperation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var oldDataSource = bulkOperation.DataSource;

        bulkOperation.DataSource = dataSource;
        bulkOperation.IsFromDbContext = true;
        bulkOperation.MatchCase = true;
        DbContextExtensions.ApplyContextOptions(bulkOperation, context);
        BulkOperationContext.ApplyPostConfiguration(bulkOperation);

        // Same one-time move from ColumnList40 into ColumnPrimaryKeyNames as in the insert path.
        if (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (bulkOperation.ColumnList40 != null && bulkOperation.ColumnList40.Count > 0)
            {
                bulkOperation.ColumnPrimaryKeyNames = new List<string>();
                bulkOperation.ColumnPrimaryKeyNames.AddRange(bulkOperation.ColumnList40);

                bulkOperation.ColumnList40 = null;

                bulkOperation.IsFlagged = true;
            }
        }

        // Runs the merge with the temporary data source in place.
        bulkOperation.BulkMerge();

        bulkOperation.DataSource = oldDataSource;

        if (connectionOpened)
        {
            DbContextExtensions.CloseIfNeeded(bulkOperation.Connection, context);
        }

        // Parallel write-back: for each Output or InputOutput mapping, row i of the DataTable is
        // copied into entities[i]. This happens before the generated mappings are cleared.
        if (bulkOperation.UseParallel)
        {
            var dataTable = (DataTable)dataSource;

            foreach (var column in bulkOperation.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output || column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = currentType.GetProperty(column.SourceName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        property.SetValue(entities[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        if (isColumnMappingAdded)
        {
            bulkOperation.ColumnMappings.Clear();
        }

        if (destinationTableNameUsed)
        {
            bulkOperation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Same type grouping as MergeTypeGraph, feeding SynchronizeMappedEntities.
    /// </summary>
    internal static void SynchronizeTypeGraph<T>(DbContext context, BulkOperation<T> bulkOperation, IEnumerable<object> entities)
        where T : class
    {
        var entityObjectList = ObjectConversionExtensions.ToListOptimized(entities, 0);

        if (entityObjectList.Count == 0)
            return;

        Type entityType;

        if (bulkOperation.TruncateFirst)
        {
            entityType = ObjectContext.GetObjectType(typeof(T));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(entityObjectList[0].GetType());
        }

        var item = EntityMetadataLocator.GetEntityType(context, entityType.Name);

        if (bulkOperation.TruncateFirst)
        {
            // TruncateFirst with any inheritance mapping throws before any rows are sent.
            if (item.IsTPC || item.IsTPH || item.IsTPT)
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceTpcMessage);
            }
        }

        if (item.IsTPT)
        {
            var typeList = GetEntityTypeMappings(context, entityObjectList);

            foreach (var subType in typeList)
            {
                var subEntityObjectList = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(x => subType.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), entityObjectList.Capacity);

                SynchronizeMappedEntities(bulkOperation, context, subEntityObjectList, true, subType.Item1, null);
            }

            return;
        }

        while (item.BaseType != null)
        {
            item = item.BaseType;
        }

        if (bulkOperation.TruncateFirst)
        {
            var children = item.EntitySet.EntitySetMapping.RelatedEntitySetMappings;

            // The whole list forms one group only when exactly one related mapping is named after
            // T.
            if (children.Where(x => typeof(T).Name == x.Name).Count() == 1)
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList, entityObjectList.Capacity);

                SynchronizeMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            }
            else
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceMessage);
            }
        }
        else
        {
            // Each related mapping gets the entities whose exact type name matches it.
            item.EntitySet.EntitySetMapping.RelatedEntitySetMappings.ForEach(x =>
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(y => ObjectContext.GetObjectType(y.GetType()).Name == x.Name), entityObjectList.Capacity);

                SynchronizeMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            });
        }
    }

    /// <summary>
    /// Reorders arguments only.
    /// </summary>
    public static void SynchronizeTypeGraphSwapped<T>(BulkOperation<T> bulkOperation, DbContext context, IEnumerable<object> entities)
        where T : class
    {
        SynchronizeTypeGraph(context, bulkOperation, entities);
    }

    /// <summary>
    /// Bulk synchronizes one homogeneous group. Default mappings are built inline, as in
    /// InsertMappedEntities, rather than through ColumnMappingBuilder2. Identity columns become
    /// Output unless SynchronizeKeepidentity is set, and there is no stored-procedure branch.
    /// </summary>
    internal static void SynchronizeMappedEntities<T>(BulkOperation<T> bulkOperation, DbContext context, List<object> entities, bool isBulkAll, Type currentType = null, string destinationTableName = null)
        where T : class
    {
        if (entities.Count == 0)
            return;

        List<string> columnPrimaryKeyNamesPrivate = null;
        bool connectionOpened = false;

        if (currentType == null)
        {
            if (destinationTableName == null)
            {
                currentType = ObjectContext.GetObjectType(entities[0].GetType());
            }
        }

        if (destinationTableName == null)
        {
            destinationTableName = currentType.Name;
        }

        bulkOperation.EntityType = currentType;

        var entity = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == destinationTableName);
        if (entity == null)
        {
            throw new Exception("Entity not found in model.");
        }

        if (bulkOperation.Connection.State == ConnectionState.Closed)
        {
            connectionOpened = true;
            DbContextExtensions.EnsureOpenAndAssign(bulkOperation.Connection, context);
        }

        object dataSource;

        if (bulkOperation.UseParallel)
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedParallelMessage);
            }

            dataSource = currentType != null ? context.ToDataTable(entities, currentType, false, true) : context.ToDataTable(entities, destinationTableName, false, true);
        }
        else
        {
            dataSource = currentType != null ? DbContextExtensions.BuildDataReader(context, entities, currentType, null, false, true, columnPrimaryKeyNamesPrivate, false) : DbContextExtensions.BuildDataReaderByName(context, entities, destinationTableName, null, false, true, columnPrimaryKeyNamesPrivate, false);
        }

        var isColumnMappingAdded = false;
        var destinationTableNameUsed = false;

        // Default mappings are built only when none of the five column options is configured. Any
        // one of them leaves ColumnMappings as the caller set it.
        if (bulkOperation.ColumnMappings.Count == 0
            && bulkOperation.ColumnInputExpression == null
            && bulkOperation.ColumnInputOutputExpression == null
            && (bulkOperation.ColumnInputNames == null || bulkOperation.ColumnInputNames.Count == 0)
            && (bulkOperation.ColumnInputOutputNames == null || bulkOperation.ColumnInputOutputNames.Count == 0))
        {
            isColumnMappingAdded = true;
            var columnMappingList = ColumnMappingReader.GetColumnListDefaultMapping(context, destinationTableName).ToList();
            columnMappingList.ForEach(x => bulkOperation.ColumnMappings.Add(x.SourceColumn, x.DestinationColumn));
            bulkOperation.DefaultColumnMappings = columnMappingList.ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);

            // Concurrency-token columns are added as new None-direction mappings without first
            // checking for an existing mapping of the same column.
            if (bulkOperation.AllowConcurrency)
            {
                foreach (var row in entity.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.IsConcurrencyToken))
                {
                    bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.AccessorPath, row.ColumnName, ColumnMappingDirectionType.None) { IsConcurrencyColumn = true });
                }
            }

            if (!entity.IsTPT || entity.BaseType == null)
            {
                // TPT not has column identity
                foreach (var row in entity.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.IsIdentity))
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.AccessorPath);
                    // An identity column found by accessor path is flagged. With
                    // AutoMapOutputDirection on and SynchronizeKeepidentity off, it also becomes
                    // Output, read back but not sent.
                    if (columnMapping != null)
                    {
                        columnMapping.IsIdentity = true;

                        if (bulkOperation.AutoMapOutputDirection)
                        {
                            if (!bulkOperation.SynchronizeKeepidentity)
                            {
                                columnMapping.Direction = ColumnMappingDirectionType.Output;
                            }
                        }
                    }
                }
            }

            // A caller-supplied key expression or key name list takes precedence, so inference is
            // skipped.
            if (bulkOperation.ColumnPrimaryKeyExpression != null || (bulkOperation.ColumnPrimaryKeyNames != null && bulkOperation.ColumnPrimaryKeyNames.Count > 0))
            {
                // Will use the default behavior
            }
            else
            {
                var entityKey = entity;

                while (entityKey.BaseType != null)
                {
                    entityKey = entityKey.BaseType;
                }

                // Flags root key mappings only if every root key property is mapped; otherwise no
                // key is flagged.
                if (entityKey.Properties.Where(p => p.IsPrimaryKey).All(y => bulkOperation.ColumnMappings.Exists(x => x.SourceName == y.Name)))
                {
                    foreach (var x in entityKey.Properties.Where(p => p.IsPrimaryKey))
                    {
                        bulkOperation.ColumnMappings.Find(p => p.SourceName == x.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            // Caller-defined mappings stay as given; only the default name dictionary is recorded.
            var columnMappingList = ColumnMappingReader.GetColumnListDefaultMapping(context, destinationTableName);
            bulkOperation.DefaultColumnMappings = columnMappingList.ToList().ToDictionary(x => x.SourceColumn, x => x.DestinationColumn);
        }

        // AutoMapOutputDirection on: keys InputOutput, identity keys Output. Off: keys Input,
        // identity keys None.
        ColumnMappingDirectionType mergeDirection = ColumnMappingDirectionType.InputOutput;
        ColumnMappingDirectionType mergeKeyDirection = ColumnMappingDirectionType.Output;

        if (!bulkOperation.AutoMapOutputDirection)
        {
            mergeDirection = ColumnMappingDirectionType.Input;
            mergeKeyDirection = ColumnMappingDirectionType.None;
        }

        if ((!entity.IsTPT || entity.BaseType == null)
            && (entity.IsTPC || entity.IsTPH || entity.Key.PropertyRefs.Any(x => x.Property.StoreGeneratedPattern == "Identity")))
        {
            if (entity.Key != null)
            {
                foreach (var row in entity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        // An identity key gets mergeKeyDirection unless SynchronizeKeepidentity is
                        // set. This can overwrite the Output set in the default-mapping step above
                        // with None when AutoMapOutputDirection is off.
                        columnMapping.Direction = !bulkOperation.SynchronizeKeepidentity && row.Property.StoreGeneratedPattern == "Identity" ? mergeKeyDirection : mergeDirection;
                    }
                }
            }
            else // FOR TPH and TPC
            {
                var baseEntity = entity.BaseType;

                while (baseEntity.BaseType != null)
                {
                    baseEntity = baseEntity.BaseType;
                }

                // Root keys all get mergeDirection, and a missing mapping is added as a bypassed
                // column.
                foreach (var row in baseEntity.Key.PropertyRefs)
                {
                    var columnMapping = bulkOperation.ColumnMappings.Find(x => x.SourceName == row.Name);
                    if (columnMapping != null)
                    {
                        columnMapping.Direction = mergeDirection;
                    }
                    else
                    {
                        bulkOperation.ColumnMappings.Add(new ColumnMapping<T>(row.Name, ColumnNameBuilder.ConvertToDbName(row.Property.Name, bulkOperation), mergeDirection) { IsBypassed = true });
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
        {
            destinationTableNameUsed = true;
            bulkOperation.DestinationTableName = entity.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        if (bulkOperation.BatchTimeout == 0)
        {
            bulkOperation.BatchTimeout = Math.Max(bulkOperation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var oldDataSource = bulkOperation.DataSource;

        bulkOperation.DataSource = dataSource;
        bulkOperation.IsFromDbContext = true;
        bulkOperation.MatchCase = true;
        DbContextExtensions.ApplyContextOptions(bulkOperation, context);
        BulkOperationContext.ApplyPostConfiguration(bulkOperation);

        // Runs the synchronize with the temporary data source. Unlike the other paths, there is no
        // ColumnList40 handling before it.
        bulkOperation.BulkSynchronize();

        bulkOperation.DataSource = oldDataSource;

        if (connectionOpened)
        {
            DbContextExtensions.CloseIfNeeded(bulkOperation.Connection, context);
        }

        // Parallel write-back: for each Output or InputOutput mapping, row i is copied into
        // entities[i], before the generated mappings are cleared.
        if (bulkOperation.UseParallel)
        {
            var dataTable = (DataTable)dataSource;

            foreach (var column in bulkOperation.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output || column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = currentType.GetProperty(column.SourceName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        property.SetValue(entities[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        if (isColumnMappingAdded)
        {
            bulkOperation.ColumnMappings.Clear();
        }

        if (destinationTableNameUsed)
        {
            bulkOperation.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Same type grouping as MergeTypeGraph, feeding UpdateMappedEntities.
    /// </summary>
    internal static void UpdateTypeGraph<T>(DbContext context, BulkOperation<T> bulkOperation, IEnumerable<object> entities)
        where T : class
    {
        var entityObjectList = ObjectConversionExtensions.ToListOptimized(entities, 0);

        if (entityObjectList.Count == 0)
            return;

        Type entityType;

        if (bulkOperation.TruncateFirst)
        {
            entityType = ObjectContext.GetObjectType(typeof(T));
        }
        else
        {
            entityType = ObjectContext.GetObjectType(entityObjectList[0].GetType());
        }

        var item = EntityMetadataLocator.GetEntityType(context, entityType.Name);

        if (bulkOperation.TruncateFirst)
        {
            // TruncateFirst with any inheritance mapping throws before any rows are sent.
            if (item.IsTPC || item.IsTPH || item.IsTPT)
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceTpcMessage);
            }
        }

        if (item.IsTPT)
        {
            var typeList = GetEntityTypeMappings(context, entityObjectList);

            foreach (var subType in typeList)
            {
                var subEntityObjectList = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(x => subType.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), entityObjectList.Capacity);

                UpdateMappedEntities(bulkOperation, context, subEntityObjectList, true, subType.Item1, null);
            }

            return;
        }

        while (item.BaseType != null)
        {
            item = item.BaseType;
        }

        if (bulkOperation.TruncateFirst)
        {
            var children = item.EntitySet.EntitySetMapping.RelatedEntitySetMappings;

            // The whole list forms one group only when exactly one related mapping is named after
            // T.
            if (children.Where(x => typeof(T).Name == x.Name).Count() == 1)
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList, entityObjectList.Capacity);

                UpdateMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            }
            else
            {
                throw new Exception(ExceptionMessages.UntypedInheritanceMessage);
            }
        }
        else
        {
            // Each related mapping gets the entities whose exact type name matches it.
            item.EntitySet.EntitySetMapping.RelatedEntitySetMappings.ForEach(x =>
            {
                var entityObjectListBulk = ObjectConversionExtensions.ToListOptimized(entityObjectList.Where(y => ObjectContext.GetObjectType(y.GetType()).Name == x.Name), entityObjectList.Capacity);

                UpdateMappedEntities(bulkOperation, context, entityObjectListBulk, true, null, null);
            });
        }
    }

    /// <summary>
    /// Reorders arguments only.
    /// </summary>
    public static void UpdateTypeGraphSwapped<T>(BulkOperation<T> bulkOperation, DbContext context, IEnumerable<object> entities)
        where T : class
    {
        UpdateTypeGraph(context, bulkOperation, entities);
    }

    /// <summary>
    /// Bulk updates one homogeneous group. It can go through BulkUpdateCast for an include graph,
    /// or through a mapped update function, and it marks columns that use an is-null check so they
    /// are updated only when not null.
    /// </summary>
    internal static void UpdateMappedEntities<T>(BulkOperation<T> bulkOperation, DbContext context, List<object> entities, bool isBulkAll, Type currentType = null, string destinationTableName = null)
        where T : class
    {
        if (entities.Count == 0)
            return;

        List<string> columnPrimaryKeyNamesPrivate = null;
        bool connectionOpened = false;

        if (currentType == null)
        {
            if (destinationTableName == null)
            {
                currentType = ObjectContext.GetObjectType(entities[0].GetType());
            }
        }

        if (destinationTableName == null)
        {
            destinationTableName = currentType.Name;
        }

        bulkOperation.EntityType = currentType;

        // With an include-graph builder, a group of another type goes through BulkUpdateCast for
        // currentType and returns. A group of type T applies the builder here.
        if (bulkOperation.IncludeGraphOperationBuilder != null)
        {
            if (currentType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkUpdateCast", BindingFlags.Public | BindingFlags.Static);
                method.MakeGenericMethod(currentType).Invoke(null, new object[] { bulkOperation, context, entities, isBulkAll, currentType, destinationTableName });
                return;
            }

            bulkOperation.IncludeGraphOperationBuilder.Invoke(bulkOperation);
        }

        var entity = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == destinationTableName);
        if (entity == null)
        {
            throw new Exception("Entity not found in model.");
        }

        // A mapped update function with a non-empty store name sends the group to
        // FunctionBulkOperations.ExecuteUpdate. That path returns before the connection is
        // touched, and is refused under TruncateFirst.
        if (!bulkOperation.DisableStoredProcedure && entity.FunctionMapping != null && entity.FunctionMapping.UpdateFunction != null && !string.IsNullOrEmpty(entity.FunctionMapping.Update.StoreFunctionName))
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedFunctionMappingMessage);
            }

            FunctionBulkOperations.ExecuteUpdate(bulkOperation, context, entities, currentType);
            return;
        }

        if (bulkOperation.Connection.State == ConnectionState.Closed)
        {
            connectionOpened = true;
            DbContextExtensions.EnsureOpenAndAssign(bulkOperation.Connection, context);
        }

        var isColumnMappingAdded = false;
        var destinationTableNameUsed = false;

        object dataSource;

        if (bulkOperation.UseParallel)
        {
            if (bulkOperation.TruncateFirst)
            {
                throw new Exception(ExceptionMessages.UntypedParallelMessage);
            }

            dataSource = currentType != null ? context.ToDataTable(entities, currentType, false, true) : context.ToDataTable(entities, destinationTableName, false, true);
        }
        else
        {
            dataSource = currentType != null ? DbContextExtensions.BuildDataReader(context, entities, currentType, null, false, true, columnPrimaryKeyNamesPrivate, false) : DbContextExtensions.BuildDataReaderByName(context, entities, destinationTableName, null, false, true, columnPrimaryKeyNamesPrivate, false);
        }

        // The first flag is true here, unlike the insert and merge calls. The result still decides
        // whether the mappings are cleared afterwards.
        isColumnMappingAdded = ColumnMappingBuilder2.AddDefaultColumnMappings(bulkOperation, context, entity, destinationTableName, true, false);

        // As in merge, restricting input columns on a TPT entity turns ContinueOnError on for this
        // and later uses of the instance.
        if (bulkOperation.ColumnInputExpression != null || (bulkOperation.ColumnInputNames != null && bulkOperation.ColumnInputNames.Count > 0))
        {
            if (entity.IsTPT)
            {
                bulkOperation.ContinueOnError = true;
            }
        }

        // Each accessor with an is-null column has its mapping, matched by destination column
        // name, set to UpdateIfNotNull. Accessors whose column is not mapped are skipped.
        var columnList = entity.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(p => p.UseIsNullColumn);

        foreach (var row in columnList)
        {
            var tempColumnMapping = bulkOperation.ColumnMappings.Find(x => x.DestinationName == row.ColumnName);
            if (tempColumnMapping != null)
            {
                tempColumnMapping.FormulaType = ColumnMappingFormulaType.UpdateIfNotNull;
            }
        }

        if (string.IsNullOrEmpty(bulkOperation.DestinationTableName))
        {
            destinationTableNameUsed = true;
            bulkOperation.DestinationTableName = entity.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // A zero BatchTimeout takes the connection timeout. For example, 0 with a
        // ConnectionTimeout of 30 becomes 30.
        if (bulkOperation.BatchTimeout == 0)
        {
            bulkOperation.BatchTimeout = Math.Max(bulkOperation.BatchTimeout, context.Database.Connection.ConnectionTimeout);
        }

        var oldDataSource = bulkOperation.DataSource;

        bulkOperation.DataSource = dataSource;
        bulkOperation.IsFromDbContext = true;
        bulkOperation.MatchCase = true;
        DbContextExtensions.ApplyContextOptions(bulkOperation, context);
        BulkOperationContext.ApplyPostConfiguration(bulkOperation);

        // Same one-time move from ColumnList40 into ColumnPrimaryKeyNames, with IsFlagged set.
        if (bulkOperation.ColumnPrimaryKeyNames == null || bulkOperation.ColumnPrimaryKeyNames.Count == 0)
        {
            if (bulkOperation.ColumnList40 != null && bulkOperation.ColumnList40.Count > 0)
            {
                bulkOperation.ColumnPrimaryKeyNames = new List<string>();
                bulkOperation.ColumnPrimaryKeyNames.AddRange(bulkOperation.ColumnList40);

                bulkOperation.ColumnList40 = null;

                bulkOperation.IsFlagged = true;
            }
        }

        // Runs the update with the temporary data source in place.
        bulkOperation.BulkUpdate();

        bulkOperation.DataSource = oldDataSource;

        if (connectionOpened)
        {
            DbContextExtensions.CloseIfNeeded(bulkOperation.Connection, context);
        }

        // In this method the generated mappings and the chosen table name are reset before the
        // parallel write-back loop below.
        if (isColumnMappingAdded)
        {
            bulkOperation.ColumnMappings.Clear();
        }

        if (destinationTableNameUsed)
        {
            bulkOperation.DestinationTableName = "";
        }

        // Parallel mode walks the DataTable for each Output or InputOutput mapping present in
        // ColumnMappings at this point, assigning row i to entities[i].
        if (bulkOperation.UseParallel)
        {
            var dataTable = (DataTable)dataSource;

            foreach (var column in bulkOperation.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output || column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var property = currentType.GetProperty(column.SourceName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        property.SetValue(entities[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the list of model types that TPT processing runs over. Each distinct runtime type
    /// contributes itself and its model ancestors in base-first order, deduplicated across all
    /// entities. Example: [Dog, Cat, Dog] with base Animal gives Dog's chain as [Animal, Dog] and
    /// Cat's as [Animal, Cat]; Animal is skipped the second time, so the result is [Animal, Dog,
    /// Cat].
    /// </summary>
    internal static List<Tuple<Type, SchemaEntityType>> GetEntityTypeMappings<T>(DbContext context, List<T> entities)
        where T : class
    {
        // Unwraps proxy types before Distinct, so proxies and plain instances of one entity count
        // as a single type. The order of first appearance is kept.
        var types = ObjectConversionExtensions.ToListOptimized(entities.Select(x => ObjectContext.GetObjectType(((object)x).GetType())).Distinct(), entities.Capacity);

        var model = DbContextExtensions.GetModel(context);
        var retVal = new List<Tuple<Type, SchemaEntityType>>();
        // Tracks the types already emitted, so a base shared by several derived types appears only
        // once, at its first position.
        var typeAdded = new HashSet<Type>();
        foreach (var type in types)
        {
            var subTypeTable = new List<Tuple<Type, SchemaEntityType>>();

            var t = type;
            // Walks the CLR base chain from the type itself up to System.Object. Only classes
            // whose simple name exists in the conceptual model are kept, so Object and unmapped
            // intermediate classes drop out.
            do
            {
                if (DbContextExtensions.GetModel(context).ConceptualModel.EntityTypesByName.ContainsKey(t.Name))
                {
                    subTypeTable.Add(new Tuple<Type, SchemaEntityType>(t, model.ConceptualModel.EntityTypesByName[t.Name]));
                }

                t = t.BaseType;
            } while (t != null);

            // The walk collected derived-first; reversing gives base-first, so ancestors precede
            // descendants in the result.
            subTypeTable.Reverse();

            foreach (var subType in subTypeTable)
            {
                if (!typeAdded.Contains(subType.Item1))
                {
                    typeAdded.Add(subType.Item1);
                    retVal.Add(subType);
                }
            }
        }

        return retVal;
    }
}
