/*
 * Runs Entity Framework bulk delete, insert, merge, synchronize and update operations through one
 * shared BulkOperation<T>. Each operation has a DbContext-first entry point that reads the input
 * once and looks up the conceptual entity type. It then splits the entities by inheritance and
 * calls a per-list worker once for each group. The worker resolves the type name, may hand off to
 * a mapped store function or a reflective cast overload, and opens the connection if it is closed.
 * It builds a data source, fills in default column mappings, the destination table and the batch
 * timeout, executes, and then undoes what it filled in. Mappings, DestinationTableName, DataSource
 * and connection state all live on the one BulkOperation that every call receives, so each worker
 * must clear its own auto-filled settings before the next group runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Only static methods; all working state travels in the DbContext and BulkOperation&lt;T&gt;
/// arguments, and the same BulkOperation instance is reused for every inheritance group of one
/// call.
/// </summary>
internal class BulkExecutor3
{
    /// <summary>
    /// Splits the entities into per-type groups and runs the delete worker once per group. The
    /// input sequence is enumerated exactly once by ToList, and an empty input returns before
    /// entities[0] is read.
    /// </summary>
    internal static void BulkDelete<T>(DbContext @this, BulkOperation<T> bulkOperation, IEnumerable<object> entities2) where T : class
    {
        // init
        var entities = entities2.ToList();

        // if no entities, don't perform anything
        if (entities.Count == 0) return;

        // In queryable mode the element type comes from T, because the list items need not be
        // entity instances; otherwise the first entity's runtime type decides, unwrapped by
        // ObjectContext.GetObjectType so that a proxy resolves to its entity type.
        var type = bulkOperation.IsQueryable ? ObjectContext.GetObjectType(typeof(T)) : ObjectContext.GetObjectType(entities[0].GetType());

        // The conceptual type is found by the short Name of the CLR type, not its full name, so
        // the match depends only on the class name.
        var baseTypeSchema = ModelResourceExtensions.GetConceptualEntityType(@this, type.Name);

        if (bulkOperation.IsQueryable)
        {
            // Queryable mode supports only types without TPC, TPH or TPT inheritance; any
            // inheritance mapping stops the call before any group is processed.
            if (baseTypeSchema.IsTPC || baseTypeSchema.IsTPH || baseTypeSchema.IsTPT)
            {
                throw new Exception(ErrorMessages.UntypedListTphTpcTptMessage);
            }
        }

        // The non-TPT path covers plain entities as well as TPH and TPC hierarchies, which are
        // processed type by type along the CLR hierarchy.
        if (!baseTypeSchema.IsTPT)
        {
            // Get a list of type Tuple<type, storeEntityType> from entities2 base on its ObjectContext.GetObjectType
            // The result is order in such a way that inheritance are listed first.
            // Exa: Person / Person1
            var typeWithStoreEntityTypes = GetTypeHierarchy(@this, entities);
            // GetTypeHierarchy returns base types first; reversing it makes delete handle derived
            // types before their bases. For Person and Person1 the order becomes Person1, then
            // Person. Insert, merge, synchronize and update keep the base-first order.
            typeWithStoreEntityTypes.Reverse();
            foreach (var item in typeWithStoreEntityTypes)
            {
                // Get all entities which are assignable to the current type
                var entitiesTemp = entities.Where(i => item.Item1.IsAssignableFrom(ObjectContext.GetObjectType(i.GetType()))).ToList();

                // Only the type name is passed and the Type is left null. In non-queryable mode
                // the worker therefore keeps EntityType null and builds its data source through
                // the typeName overloads.
                BulkDelete(bulkOperation, @this, entitiesTemp, true, null, item.Item1.Name);
            }
        }
        else
        {
            // For TPT the entity set mapping is read from the root of the conceptual hierarchy, so
            // the loop climbs BaseType until it reaches the type that has no base.
            var baseTypeSchemaFull = baseTypeSchema;
            while (baseTypeSchemaFull.BaseType != null)
            {
                baseTypeSchemaFull = baseTypeSchemaFull.BaseType;
            }

            if (bulkOperation.IsQueryable)
            {
                // Counts the entity type mappings whose name equals T's short name; exactly one
                // match is required to send the whole list as one group.
                var baseTypes = baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.Where(i => typeof(T).Name == i.Name);

                if (baseTypes.Count() == 1)
                {
                    var entitiesFinal = entities.ToList();
                    BulkDelete(bulkOperation, @this, entitiesFinal, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            {
                // Each TPT mapping gets only the entities whose runtime type name equals that
                // mapping's name exactly, so every entity lands in at most one group. A mapping
                // with no matching entities yields an empty list, which the worker ignores.
                baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(i =>
                {
                    // Get all object from entities2 matching the schemaEntityType
                    var entitiesTemp = entities.Where(j => ObjectContext.GetObjectType(j.GetType()).Name == i.Name).ToList();

                    // Neither type nor name is passed, so the worker takes both from the first
                    // entity of the group.
                    BulkDelete(bulkOperation, @this, entitiesTemp, true, null, null);
                });
            }
        }
    }

    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="context">The context.</param>
    /// <param name="entities">The entities.</param>
    internal static void BulkDelete<T>(BulkOperation<T> @this, DbContext context, IEnumerable<object> entities) where T : class
    {
        // Same operation with the BulkOperation as the first argument; it forwards unchanged to
        // the DbContext-first overload.
        BulkDelete(context, @this, entities);
    }

    /// <summary>
    /// Deletes one homogeneous group. It configures the shared BulkOperation, executes it, and
    /// restores the auto-filled mappings, table name and data source so that later groups start
    /// from the caller's settings.
    /// </summary>
    internal static void BulkDelete<T>(BulkOperation<T> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName = null) where T : class
    {
        // An empty group does nothing; this also guards the list[0] lookup below.
        if (list.Count == 0) return;

        List<string> notMappedColumns = null;
        // Queryable mode forces the Type to T, whatever was passed in, and reads the column names
        // from the first list item; these names are later handed to ToDataSource.
        if (@this.IsQueryable)
        {
            type = typeof (T);
            notMappedColumns = BulkMappingExtensions.GetColumnNamesFromFirst(@this, list);
        }

        // When the caller gave neither a Type nor a name, the first element's unproxied runtime
        // type stands for the whole group.
        if (type == null && typeName == null)
        {
            type = ObjectContext.GetObjectType(list[0].GetType());
        }

        // An explicit typeName wins over the Type's name. The TPH path passes only a name, which
        // means type can stay null here.
        if (typeName == null)
        {
            typeName = type.Name;
        }

        // EntityType is set before any other step and may be null when the group was identified
        // only by name.
        @this.EntityType = type;

        // Check functions
        var @object = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(i => i.Name == typeName);

        // The conceptual model is searched by the resolved name; a type absent from the model ends
        // the call with an exception before any connection is opened.
        if (@object == null) throw new Exception("Entity not found in model.");

        // The store-function route is taken only when stored procedures are not disabled.
        if (!@this.DisableStoredProcedure)
        {
            // If the entity maps its delete to a store function with a non-empty name, the rows go
            // through that function and the method returns. Connection handling, column mapping
            // and the bulk command are then skipped entirely.
            if (@object.FunctionMapping != null && @object.FunctionMapping.DeleteFunction != null && !string.IsNullOrEmpty(@object.FunctionMapping.Delete.StoreFunctionName))
            {
                // Queryable lists cannot use the store-function route; an error is raised instead.
                if (@this.IsQueryable)
                {
                    throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
                }

                FunctionCommandExecutor.ExecuteDeleteFunction(@this, context, list, type);
                return;
            }
        }

        // Start connection
        bool isConnectionDisableByUserWillHandle = false;
        // The connection is opened only if it is closed. The flag records that this method opened
        // it, so only such a connection is closed at the end, and a connection the caller left
        // open stays open.
        if (@this.Connection.State == ConnectionState.Closed)
        {
            isConnectionDisableByUserWillHandle = true;
            DbContextExtensions.OpenConnection(@this.Connection, context);
        }

        // Create command and execute
        object dt;
        // Parallel mode builds a DataTable. Queryable lists are rejected here, before the table is
        // built.
        if (@this.UseParallel)
        {
            if (@this.IsQueryable)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }

            // The Type overload is used when the type is known; otherwise the table is built from
            // the conceptual name alone.
            if (type != null)
            {
                dt = DbContextExtensions.ToDataTable(context, list, type, true, true);
            }
            else
            {
                dt = DbContextExtensions.ToDataTable(context, list, typeName, true, true);
            }
        }
        else
        {
            // The serial path uses ToDataSource and passes the queryable column names, which stay
            // null for entity lists.
            if (type != null)
            {
                dt = DbContextExtensions.ToDataSource(context, list, type, null, true, true, notMappedColumns, false);
            }
            else
            {
                dt = DbContextExtensions.ToDataSource(context, list, typeName, null, true, true, notMappedColumns, false);
            }
        }

        // Auto add mapped column
        bool shouldResetMapping = false;
        bool shouldResetDestinationTableName = false;
        // Default mappings are generated only when the caller configured no columns in any form,
        // whether as mappings, expressions or name lists. shouldResetMapping makes sure those
        // generated mappings are removed after execution.
        if (@this.ColumnMappings.Count == 0 && @this.ColumnInputExpression == null && @this.ColumnInputOutputExpression == null &&
            (@this.ColumnInputNames == null || @this.ColumnInputNames.Count == 0) &&
            (@this.ColumnInputOutputNames == null || @this.ColumnInputOutputNames.Count == 0))
        {
            shouldResetMapping = true;

            // Source-to-destination pairs come from the model for this type name. Each pair
            // becomes an input mapping and also an entry in ColumnNameOverrides; ToDictionary
            // throws if one source column appears twice.
            var mapping = BulkCopyExtensions.GetColumnMappings(context, typeName).ToList();
            mapping.ForEach(i => ColumnMappingExtensions.Add(@this.ColumnMappings, i.SourceColumn, i.DestinationColumn));

            @this.ColumnNameOverrides = mapping.ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);

            // Add concurrency mapping
            if (@this.AllowConcurrency)
            {
                // With concurrency enabled, each row-version column is flagged. An existing Input
                // mapping is upgraded to InputOutput so the new version can be read back, and a
                // column with no mapping is added with direction None just to take part in the
                // concurrency check.
                var scalarAccessors = @object.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsRowVersion);
                foreach (var scalarAccessor in scalarAccessors)
                {
                    var columnMapping = @this.ColumnMappings.FirstOrDefault(i => i.DestinationName == scalarAccessor.ColumnName);
                    if (columnMapping != null)
                    {
                        columnMapping.IsConcurrencyColumn = true;
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        @this.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                        {
                            IsConcurrencyColumn = true
                        });
                    }
                }
            }

            // Identity columns are flagged for every type except a derived TPT type, whose own
            // table fragment is not the one that owns the identity.
            if (!@object.IsTPT || @object.BaseType == null)
            {
                var scalarAccessors = @object.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsIdentity);
                foreach (var scalarAccessor in scalarAccessors)
                {
                    var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == scalarAccessor.AccessorPath);
                    if (columnMapping != null)
                    {
                        columnMapping.IsIdentity = true;
                    }
                }
            }

            // Set primary key
            if (@this.ColumnPrimaryKeyExpression == null && (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0))
            {
                // Keys are inferred only if the caller set none. The loop climbs to the root type,
                // where the key properties are declared.
                var objectProprieties = @object;
                while (objectProprieties.BaseType != null)
                {
                    objectProprieties = objectProprieties.BaseType;
                }

                // Keys are marked all or nothing. With a composite key (A, B) where only A has a
                // mapping, no column is marked; if every key property is mapped, each one gets
                // IsPrimaryKey. A type with no key properties passes the All check and marks
                // nothing.
                if (objectProprieties.Properties.Where(i => i.IsPrimaryKey).All(i => @this.ColumnMappings.Exists(j => j.SourceName == i.Name)))
                {
                    foreach (var property in objectProprieties.Properties.Where(i => i.IsPrimaryKey))
                    {
                        @this.ColumnMappings.Find(i => i.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            // When the caller supplied mappings, they are left as they are and only the
            // source-to-destination name overrides are refreshed from the model.
            @this.ColumnNameOverrides = BulkCopyExtensions.GetColumnMappings(context, typeName).ToList().ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);
        }

        // Set DestinationTableName
        if (string.IsNullOrEmpty(@this.DestinationTableName))
        {
            // The table name is taken from the store entity set only when the caller left it
            // empty. The flag makes sure it is cleared again afterwards.
            shouldResetDestinationTableName = true;
            @this.DestinationTableName = @object.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // Set BatchTimeout
        if (@this.BatchTimeout == 0)
        {
            // A zero BatchTimeout is derived from the context. A null CommandTimeout leaves it at
            // 0, a CommandTimeout of 0 sets ResetTimeout, and any other value yields the largest
            // of 120, CommandTimeout and ConnectionTimeout. For example, 30 and 15 give 120, while
            // 300 and 15 give 300.
            if (context.Database.CommandTimeout != null)
            {
                if (context.Database.CommandTimeout != 0)
                {
                    @this.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    @this.BatchTimeout = Math.Max(@this.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    @this.ResetTimeout = true;
                }
            }
        }

        // The caller's data source is saved here and put back right after execution, because this
        // method swaps in its own table for the duration of the command.
        var tempDataSource = @this.DataSource;

        // The data source and both flags are set before the options and post-configuration are
        // applied, so those two calls see the final values.
        @this.DataSource = dt;
        @this.IgnoreMappingErrors = true;
        @this.CaseSensitive2 = true;
        DbContextExtensions.ApplyBulkOperationOptions(@this, context);
        BulkOperationState.ApplyPostConfiguration(@this);

        if (@this.IsQueryable)
        {
            // Queryable lists have their column directions set from the list items, after all
            // other configuration so that nothing later overwrites them.
            BulkMappingExtensions.ConfigureColumnDirections(@this, list);
        }

        // Execute
        @this.BulkDelete();
        // The data source is restored straight after execution, before the connection is closed
        // and before the mappings are reset.
        @this.DataSource = tempDataSource;

        if (isConnectionDisableByUserWillHandle)
        {
            DbContextExtensions.CloseConnection(@this.Connection, context);
        }

        // Clearing the list removes everything in it, including the row-version mappings added
        // above, but this runs only when the mappings were generated here.
        if (shouldResetMapping)
        {
            @this.ColumnMappings.Clear();
        }

        if (shouldResetDestinationTableName)
        {
            // The table name is cleared to an empty string, which the next group's IsNullOrEmpty
            // check treats as unset.
            @this.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Insert dispatch works like delete's, but it walks types base-first and forwards
    /// entitiesToUpdate to every group unchanged.
    /// </summary>
    internal static void BulkInsert<T>(DbContext @this, BulkOperation<T> bulkOperation, IEnumerable<object> entities2, List<object> entitiesToUpdate = null) where T : class
    {
        // init
        var entities = entities2.ToList();

        // if no entities, don't perform anything
        if (entities.Count == 0) return;

        // The element type is chosen the same way as in delete: T in queryable mode, the unproxied
        // type of the first entity otherwise.
        var type = bulkOperation.IsQueryable ? ObjectContext.GetObjectType(typeof(T)) : ObjectContext.GetObjectType(entities[0].GetType());

        // Get entities schema model
        var baseTypeSchema = ModelResourceExtensions.GetConceptualEntityType(@this, type.Name);
        // Queryable mode rejects TPC, TPH and TPT types before any group runs.
        if (bulkOperation.IsQueryable)
        {
            if (baseTypeSchema.IsTPC || baseTypeSchema.IsTPH || baseTypeSchema.IsTPT)
            {
                throw new Exception(ErrorMessages.UntypedListTphTpcTptMessage);
            }
        }

        if (!baseTypeSchema.IsTPT)
        {
            // Get a list of type Tuple<type, storeEntityType> from entities2 base on its ObjectContext.GetObjectType
            // The result is order in such a way that inheritance are listed first.
            // Exa: Person / Person1
            var typeWithStoreEntityTypes = GetTypeHierarchy(@this, entities);
            // With Person before Person1, the Person pass inserts every entity assignable to
            // Person, including the Person1 instances, and the Person1 pass then handles the
            // Person1 instances again.
            foreach (var item in typeWithStoreEntityTypes)
            {
                // Get all entities which are assignable to the current type
                var entitiesTemp = entities.Where(i => item.Item1.IsAssignableFrom(ObjectContext.GetObjectType(i.GetType()))).ToList();

                // Unlike delete, this passes the Type itself, so the worker's data source and any
                // parallel read-back use the concrete CLR type.
                BulkInsert(bulkOperation, @this, entitiesTemp, true, entitiesToUpdate, item.Item1, null);
            }
        }
        else
        {
            var baseTypeSchemaFull = baseTypeSchema;
            while (baseTypeSchemaFull.BaseType != null)
            {
                baseTypeSchemaFull = baseTypeSchemaFull.BaseType;
            }

            if (bulkOperation.IsQueryable)
            {
                // Exactly one mapping named like T lets the whole list be inserted as a single
                // group; any other count raises an error.
                var baseTypes = baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.Where(i => typeof(T).Name == i.Name);

                if (baseTypes.Count() == 1)
                {
                    var entitiesFinal = entities.ToList();
                    BulkInsert(bulkOperation, @this, entitiesFinal, true, entitiesToUpdate, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            {
                // Groups by the exact runtime type name for each TPT mapping; entities whose type
                // name matches no mapping are not inserted by this branch.
                baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(i =>
                {
                    // Get all object from entities2 matching the schemaEntityType
                    var entitiesTemp = entities.Where(j => ObjectContext.GetObjectType(j.GetType()).Name == i.Name).ToList();

                    BulkInsert(bulkOperation, @this, entitiesTemp, true, entitiesToUpdate, null, null);
                });
            }
        }
    }

    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="context">The context.</param>
    /// <param name="entities">The entities.</param>
    /// <param name="entitiesToUpdate">The entities to update.</param>
    public static void BulkInsert<T>(BulkOperation<T> @this, DbContext context, IEnumerable<object> entities, List<object> entitiesToUpdate = null) where T : class
    {
        // Public form with the BulkOperation first; it forwards to the DbContext-first dispatcher.
        BulkInsert(context, @this, entities, entitiesToUpdate);
    }

    /// <summary>
    /// Inserts one homogeneous group, optionally running an include-graph builder or a store
    /// function, then reads generated values back into the entities when running in parallel.
    /// </summary>
    internal static void BulkInsert<T>(BulkOperation<T> @this, DbContext context, List<object> list, bool isManager, List<object> entitiesToUpdate = null, Type type = null, string typeName = null) where T : class
    {
        // Empty groups return at once, which also protects the list[0] lookup below.
        if (list.Count == 0) return;

        List<string> notMappedColumns = null;
        // Queryable mode replaces any passed Type with T and records the list's column names for
        // ToDataSource.
        if (@this.IsQueryable)
        {
            type = typeof (T);
            notMappedColumns = BulkMappingExtensions.GetColumnNamesFromFirst(@this, list);
        }

        // If neither a Type nor a name was given, the first element's unproxied type represents
        // the whole group.
        if (type == null && typeName == null)
        {
            type = ObjectContext.GetObjectType(list[0].GetType());
        }

        if (typeName == null)
        {
            typeName = type.Name;
        }

        // EntityType is set before the include-graph check, so a cast call made below receives an
        // operation already carrying the group's type.
        @this.EntityType = type;

        // When an include-graph builder is set, a group whose type differs from T is sent on
        // through a generic method. For example, T = Person with a Person1 group calls
        // BulkInsertCast<Person1>, found by name among the public static methods of
        // PublicInternalBulkOperationManager, with all the original arguments, and this call
        // returns.
        if (@this.IncludeGraphOperationBuilder != null)
        {
            if (type != typeof(T))
            {
                typeof(PublicInternalBulkOperationManager)
                    .GetMethod("BulkInsertCast", BindingFlags.Public | BindingFlags.Static)
                    .MakeGenericMethod(type)
                    .Invoke(null, new object[] {
                        @this, context, list, isManager,
                        entitiesToUpdate, type, typeName
                    });
                return;
            }

            // Execute entityFramework include operation 
            @this.IncludeGraphOperationBuilder(@this);
        }

        // Check functions
        var @object = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(i => i.Name == typeName);

        // An unknown type name stops the call with an exception before the connection is touched.
        if (@object == null) throw new Exception("Entity not found in model.");

        if (!@this.DisableStoredProcedure)
        {
            // A mapped insert function with a non-empty store name replaces the bulk insert;
            // queryable lists are refused, and the method returns right after the function runs.
            if (@object.FunctionMapping != null && @object.FunctionMapping.InsertFunction != null && !string.IsNullOrEmpty(@object.FunctionMapping.Insert.StoreFunctionName))
            {
                if (@this.IsQueryable)
                {
                    throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
                }

                FunctionCommandExecutor.ExecuteInsertFunction(@this, context, list, type);
                return;
            }
        }

        // Start connection
        bool isConnectionDisableByUserWillHandle = false;
        // The connection is opened only if it is closed, and the flag tells the end of the method
        // to close only a connection it opened itself.
        if (@this.Connection.State == ConnectionState.Closed)
        {
            isConnectionDisableByUserWillHandle = true;
            DbContextExtensions.OpenConnection(@this.Connection, context);
        }

        // Create command and execute

        object dt;
        // Parallel mode needs a DataTable, because it is read back row by row after execution;
        // queryable lists are refused in this mode.
        if (@this.UseParallel)
        {
            if (@this.IsQueryable)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }

            if (type != null)
            {
                dt = DbContextExtensions.ToDataTable(context, list, type, entitiesToUpdate, false, true);
            }
            else
            {
                dt = DbContextExtensions.ToDataTable(context, list, typeName, entitiesToUpdate, false, true);
            }
        }
        else
        {
            if (type != null)
            {
                // The serial source also carries entitiesToUpdate, the queryable column names and
                // the skip-insert option.
                dt = DbContextExtensions.ToDataSource(context, list, type, entitiesToUpdate, false, true, notMappedColumns, @this.InternalOptions.SkipInsertForInternalFeatures);
            }
            else
            {
                dt = DbContextExtensions.ToDataSource(context, list, typeName, entitiesToUpdate, false, true, notMappedColumns, @this.InternalOptions.SkipInsertForInternalFeatures);
            }
        }

        // Auto add mapped column
        bool shouldResetMapping = false;
        bool shouldResetDestinationTableName = false;
        // AutoMapColumns returns whether it generated the mappings, and that result decides both
        // the later key marking and the final Clear. Insert passes false, true, update passes
        // true, false and merge passes false, false.
        shouldResetMapping = MappingBuilder.AutoMapColumns(@this, context, @object, typeName, false, true);

        // Set default direction
        ColumnMappingDirectionType identity = ColumnMappingDirectionType.InputOutput;
        // By default, columns that are sent and read back use InputOutput and values that are only
        // generated use Output. Without AutoMapOutputDirection they become Input and None, so
        // nothing is read back.
        ColumnMappingDirectionType notIdentity = ColumnMappingDirectionType.Output;
        if (!@this.AutoMapOutputDirection)
        {
            identity = ColumnMappingDirectionType.Input;
            notIdentity = ColumnMappingDirectionType.None;
        }

        // Set identity column to be retrieved
        if (!@object.IsTPT || @object.BaseType == null)
        {
            // Key directions are set only for TPC, TPH, or a key that has an Identity
            // store-generated property, and only for a type that is not a derived TPT type.
            if (@object.IsTPC || @object.IsTPH || (@object.Key != null && @object.Key.PropertyRefs.Any(i => i.Property.StoreGeneratedPattern == "Identity")))
            {
                if (@object.Key != null)
                {
                    // Each key property gets the identity direction; a key column with no mapping
                    // is added and marked IsAutoMapped, with its column name resolved through
                    // TypeResolver.
                    foreach (var propertyRef in @object.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = identity;
                        }
                        else
                        {
                            var newColumnMapping = new ColumnMapping<T>(propertyRef.Name, TypeResolver.GetColumnName(propertyRef.Property.Name, @this), identity);
                            newColumnMapping.IsAutoMapped = true;
                            @this.ColumnMappings.Add(newColumnMapping);
                        }
                    }

                    if (!@object.IsTPT || @object.BaseType == null)
                    {
                        // Every Identity property of the entity that already has a mapping is
                        // flagged IsIdentity; properties without a mapping are skipped.
                        foreach (var property in @object.Properties)
                        {
                            if (property.StoreGeneratedPattern == "Identity")
                            {
                                var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == property.Name);
                                if (columnMapping != null)
                                {
                                    columnMapping.IsIdentity = true;
                                }
                            }
                        }
                    }

                    // Key columns are inferred only when the mappings were generated here, so a
                    // caller's own mappings are never marked as keys by this step.
                    if (shouldResetMapping)
                    {
                        // Set primary key
                        if (@this.ColumnPrimaryKeyExpression == null && (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0))
                        {
                            // The root type holds the key. Marking is all or nothing: if any key
                            // property lacks a mapping, none is marked.
                            var objectProprieties = @object;
                            while (objectProprieties.BaseType != null)
                            {
                                objectProprieties = objectProprieties.BaseType;
                            }

                            if (objectProprieties.Properties.Where(i => i.IsPrimaryKey).All(i => @this.ColumnMappings.Exists(j => j.SourceName == i.Name)))
                            {
                                foreach (var property in objectProprieties.Properties.Where(i => i.IsPrimaryKey))
                                {
                                    @this.ColumnMappings.Find(i => i.SourceName == property.Name).IsPrimaryKey = true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // With no key on the type itself, the key is read from the root of its base
                    // chain.
                    var baseTypeSchemaSimple = @object.BaseType;
                    while (baseTypeSchemaSimple.BaseType != null)
                    {
                        baseTypeSchemaSimple = baseTypeSchemaSimple.BaseType;
                    }

                    // Here the direction depends on the key property. An Identity key gets
                    // notIdentity and any other key gets identity. By default an Identity Id
                    // becomes Output, so it is read back but not sent, while a GUID key becomes
                    // InputOutput; without AutoMapOutputDirection they become None and Input.
                    foreach (var propertyRef in baseTypeSchemaSimple.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = propertyRef.Property.StoreGeneratedPattern != "Identity" ? identity : notIdentity;
                        }
                        else
                        {
                            var newColumnMapping = new ColumnMapping<T>(propertyRef.Name, TypeResolver.GetColumnName(propertyRef.Property.Name, @this), propertyRef.Property.StoreGeneratedPattern != "Identity" ? identity : notIdentity);
                            newColumnMapping.IsAutoMapped = true;
                            @this.ColumnMappings.Add(newColumnMapping);
                        }
                    }

                    // Identity properties of the root type are flagged on the mappings that exist
                    // for them.
                    foreach (var property in baseTypeSchemaSimple.Properties)
                    {
                        if (property.StoreGeneratedPattern == "Identity")
                        {
                            var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == property.Name);
                            if (columnMapping != null)
                            {
                                columnMapping.IsIdentity = true;
                            }
                        }
                    }

                    if (shouldResetMapping)
                    {
                        // Set primary key
                        if (@this.ColumnPrimaryKeyExpression == null && (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0))
                        {
                            // Keys are marked from the root only if every key property of the root
                            // has a mapping.
                            if (baseTypeSchemaSimple.Properties.Where(i => i.IsPrimaryKey).All(i => @this.ColumnMappings.Exists(j => j.SourceName == i.Name)))
                            {
                                foreach (var property in baseTypeSchemaSimple.Properties.Where(i => i.IsPrimaryKey))
                                {
                                    @this.ColumnMappings.Find(i => i.SourceName == property.Name).IsPrimaryKey = true;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Set DestinationTableName
        if (string.IsNullOrEmpty(@this.DestinationTableName))
        {
            // The table name is filled from the store entity set only when empty, and the flag
            // makes sure it is cleared again at the end.
            shouldResetDestinationTableName = true;
            @this.DestinationTableName = @object.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // Set BatchTimeout
        if (@this.BatchTimeout == 0)
        {
            // Timeout rule as in delete: null leaves 0, zero sets ResetTimeout, and any other
            // value gives the largest of 120, CommandTimeout and ConnectionTimeout.
            if (context.Database.CommandTimeout != null)
            {
                if (context.Database.CommandTimeout != 0)
                {
                    @this.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    @this.BatchTimeout = Math.Max(@this.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    @this.ResetTimeout = true;
                }
            }
        }

        // The caller's data source is saved and restored around execution.
        var tempDataSource = @this.DataSource;

        @this.DataSource = dt;
        @this.IgnoreMappingErrors = true;
        @this.CaseSensitive2 = true;
        DbContextExtensions.ApplyBulkOperationOptions(@this, context);
        // Options and post-configuration are applied only after the data source and flags are set.
        BulkOperationState.ApplyPostConfiguration(@this);

        if (@this.IsQueryable)
        {
            // Queryable lists get their column directions from the list items after all other
            // configuration.
            BulkMappingExtensions.ConfigureColumnDirections(@this, list);
        }

        // If no key names are configured but anonymousColumn holds names, those names become the
        // key names and merge is enabled. anonymousColumn is set to null, so later groups on the
        // same operation reuse the key names instead of repeating this step.
        if (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0)
        {
            if (@this.anonymousColumn != null && @this.anonymousColumn.Count > 0)
            {
                @this.ColumnPrimaryKeyNames = new List<string>();
                @this.ColumnPrimaryKeyNames.AddRange(@this.anonymousColumn);
                @this.anonymousColumn = null;
                @this.isMergeEnabled = true;
            }
        }

        // Execute
        @this.BulkInsert();
        // The original data source goes back immediately after the insert runs.
        @this.DataSource = tempDataSource;

        // A connection is closed only if this method opened it.
        if (isConnectionDisableByUserWillHandle)
        {
            DbContextExtensions.CloseConnection(@this.Connection, context);
        }

        // In parallel mode generated values are copied back into the entities. Row i of the table
        // is written into list[i] for every Output or InputOutput mapping, so row order must match
        // list order. For example, with three entities and an Output Id, rows 0 to 2 supply the
        // three Ids.
        if (@this.UseParallel)
        {
            var dataTable = (DataTable)dt;
            foreach (var column in @this.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output ||
                    column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    // The property is looked up by the mapping's source name on the group's type,
                    // including non-public instance properties.
                    var propertyInfo = type.GetProperty(column.SourceName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        propertyInfo.SetValue(list[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        // Generated mappings are removed only after the read-back, which still needs their
        // directions.
        if (shouldResetMapping)
        {
            @this.ColumnMappings.Clear();
        }

        // The auto-filled table name is cleared so the next group derives its own.
        if (shouldResetDestinationTableName)
        {
            @this.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Merge dispatch is the same as insert's: types are walked base-first and each group gets
    /// every entity assignable to its type.
    /// </summary>
    internal static void BulkMerge<T>(DbContext @this, BulkOperation<T> bulkOperation, IEnumerable<object> entities2) where T : class
    {
        // init
        var entities = entities2.ToList();

        // if no entities, don't perform anything
        if (entities.Count == 0) return;

        // The lookup type is T in queryable mode, otherwise the unproxied type of the first
        // entity.
        var type = bulkOperation.IsQueryable ? ObjectContext.GetObjectType(typeof(T)) : ObjectContext.GetObjectType(entities[0].GetType());

        // Get entities schema model
        var baseTypeSchema = ModelResourceExtensions.GetConceptualEntityType(@this, type.Name);
        // Queryable mode refuses every inheritance mapping.
        if (bulkOperation.IsQueryable)
        {
            if (baseTypeSchema.IsTPC || baseTypeSchema.IsTPH || baseTypeSchema.IsTPT)
            {
                throw new Exception(ErrorMessages.UntypedListTphTpcTptMessage);
            }
        }

        if (!baseTypeSchema.IsTPT)
        {
            // Get a list of type Tuple<type, storeEntityType> from entities2 base on its ObjectContext.GetObjectType
            // The result is order in such a way that inheritance are listed first.
            // Exa: Person / Person1
            var typeWithStoreEntityTypes = GetTypeHierarchy(@this, entities);
            // With base types first, a base pass includes every derived instance assignable to it.
            foreach (var item in typeWithStoreEntityTypes)
            {
                // Get all entities which are assignable to the current type
                var entitiesTemp = entities.Where(i => item.Item1.IsAssignableFrom(ObjectContext.GetObjectType(i.GetType()))).ToList();

                // The concrete Type is passed so the worker builds its source from it.
                BulkMerge(bulkOperation, @this, entitiesTemp, true, item.Item1, null);
            }
        }
        else
        {
            var baseTypeSchemaFull = baseTypeSchema;
            while (baseTypeSchemaFull.BaseType != null)
            {
                baseTypeSchemaFull = baseTypeSchemaFull.BaseType;
            }

            if (bulkOperation.IsQueryable)
            {
                // Requires exactly one mapping named like T, otherwise throws.
                var baseTypes = baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.Where(i => typeof(T).Name == i.Name);

                if (baseTypes.Count() == 1)
                {
                    var entitiesFinal = entities.ToList();
                    BulkMerge(bulkOperation, @this, entitiesFinal, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            {
                // Each TPT mapping merges only the entities whose type name matches it exactly.
                baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(i =>
                {
                    // Get all object from entities2 matching the schemaEntityType
                    var entitiesTemp = entities.Where(j => ObjectContext.GetObjectType(j.GetType()).Name == i.Name).ToList();

                    BulkMerge(bulkOperation, @this, entitiesTemp, true, null, null);
                });
            }
        }
    }

    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="context">The context.</param>
    /// <param name="entities">The entities.</param>
    public static void BulkMerge<T>(BulkOperation<T> @this, DbContext context, IEnumerable<object> entities) where T : class
    {
        // Forwards to the DbContext-first overload with the arguments reordered.
        BulkMerge(context, @this, entities);
    }

    /// <summary>
    /// Merges one homogeneous group. Unlike delete, insert and update, this worker has no
    /// store-function branch; it goes straight from the model lookup to the bulk merge.
    /// </summary>
    internal static void BulkMerge<T>(BulkOperation<T> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName  = null) where T : class
    {
        // An empty group returns, which also keeps list[0] safe below.
        if (list.Count == 0) return;

        List<string> notMappedColumns = null;
        // Queryable mode fixes the Type to T and collects the list's column names.
        if (@this.IsQueryable)
        {
            type = typeof (T);
            notMappedColumns = BulkMappingExtensions.GetColumnNamesFromFirst(@this, list);
        }

        // Without a Type or a name, the first element's type is used.
        if (type == null && typeName == null)
        {
            type = ObjectContext.GetObjectType(list[0].GetType());
        }

        if (typeName == null)
        {
            typeName = type.Name;
        }

        // EntityType is assigned before any hand-off, so a cast call made below receives an
        // operation already carrying the group's type.
        @this.EntityType = type;

        // A group whose type is not T goes through BulkMergeCast closed over the group's type when
        // a builder is set; otherwise the builder runs with this operation.
        if (@this.IncludeGraphOperationBuilder != null)
        {
            if (type != typeof(T))
            {
                typeof(PublicInternalBulkOperationManager)
                    .GetMethod("BulkMergeCast", BindingFlags.Public | BindingFlags.Static)
                    .MakeGenericMethod(type)
                    .Invoke(null, new object[] {
                        @this, context, list, isManager, type, typeName
                    });
                return;
            }

            @this.IncludeGraphOperationBuilder(@this);
        }

        // Check functions
        var @object = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(i => i.Name == typeName);

        // Fails if the type name is not in the conceptual model.
        if (@object == null) throw new Exception("Entity not found in model.");

        // Start connection
        bool isConnectionDisableByUserWillHandle = false;
        // The connection is opened only when closed, and the flag closes only what this method
        // opened.
        if (@this.Connection.State == ConnectionState.Closed)
        {
            isConnectionDisableByUserWillHandle = true;
            DbContextExtensions.OpenConnection(@this.Connection, context);
        }

        object dt;

        // Create command and execute
        if (@this.UseParallel)
        {
            // Parallel merges need a DataTable for read-back and are refused for queryable lists.
            if (@this.IsQueryable)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }

            if (type != null)
            {
                dt = DbContextExtensions.ToDataTable(context, list, type, false, true);
            }
            else
            {
                dt = DbContextExtensions.ToDataTable(context, list, typeName, false, true);
            }

        }
        else
        {
            if (type != null)
            {
                // Serial merges pass the queryable column names to ToDataSource.
                dt = DbContextExtensions.ToDataSource(context, list, type, null, false, true, notMappedColumns, false);
            }
            else
            {
                dt = DbContextExtensions.ToDataSource(context, list, typeName, null, false, true, notMappedColumns, false);
            }
        }

        // Auto add mapped column
        bool shouldResetMapping = false;
        bool shouldResetDestinationTableName = false;
        // The returned flag marks mappings generated here for removal after execution.
        shouldResetMapping = MappingBuilder.AutoMapColumns(@this, context, @object, typeName, false, false);

        // If the caller restricted the input columns and the type is TPT, ThrowOnError is switched
        // on.
        if (@this.ColumnInputExpression != null || (@this.ColumnInputNames != null && @this.ColumnInputNames.Count > 0))
        {
            if (@object.IsTPT) @this.ThrowOnError = true;
        }

        // Set default direction
        ColumnMappingDirectionType identity = ColumnMappingDirectionType.InputOutput;
        // Default directions: identity is InputOutput and notIdentity is Output; without
        // AutoMapOutputDirection they are Input and None.
        ColumnMappingDirectionType notIdentity = ColumnMappingDirectionType.Output;
        if (!@this.AutoMapOutputDirection)
        {
            identity = ColumnMappingDirectionType.Input;
            notIdentity = ColumnMappingDirectionType.None;
        }

        // Set Primary Key and Identity column to be retrieved
        if (!@object.IsTPT || @object.BaseType == null)
        {
            // Applies to TPC, TPH, or a key with an Identity property, and never to a derived TPT
            // type.
            if (@object.IsTPC || @object.IsTPH || @object.Key.PropertyRefs.Any(i => i.Property.StoreGeneratedPattern == "Identity"))
            {
                if (@object.Key != null)
                {
                    // Only existing key mappings are changed here. An Identity key gets
                    // notIdentity unless MergeKeepIdentity is set, and any other key gets
                    // identity. By default an Identity Id becomes Output, or InputOutput with
                    // MergeKeepIdentity on.
                    foreach (var propertyRef in @object.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = !@this.MergeKeepIdentity && propertyRef.Property.StoreGeneratedPattern == "Identity" ? notIdentity : identity;
                        }
                    }
                }
                else
                {
                    // With no key on the type, the root's key columns all get the identity
                    // direction, and any that are not mapped are added as auto-mapped.
                    var baseType = @object.BaseType;
                    while (baseType.BaseType != null)
                    {
                        baseType = baseType.BaseType;
                    }

                    foreach (var propertyRef in baseType.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = identity;
                        }
                        else
                        {
                            var newColumnMapping = new ColumnMapping<T>(propertyRef.Name, TypeResolver.GetColumnName(propertyRef.Property.Name, @this), identity);
                            newColumnMapping.IsAutoMapped = true;
                            @this.ColumnMappings.Add(newColumnMapping);
                        }
                    }
                }
            }
        }

        // Set DestinationTableName
        if (string.IsNullOrEmpty(@this.DestinationTableName))
        {
            shouldResetDestinationTableName = true;
            // The store table name is filled in only when none is set, and is cleared afterwards.
            @this.DestinationTableName = @object.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // Set BatchTimeout
        if (@this.BatchTimeout == 0)
        {
            // A zero timeout follows the same rule as the other operations: largest of 120,
            // CommandTimeout and ConnectionTimeout, or ResetTimeout when CommandTimeout is 0.
            if (context.Database.CommandTimeout != null)
            {
                if (context.Database.CommandTimeout != 0)
                {
                    @this.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    @this.BatchTimeout = Math.Max(@this.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    @this.ResetTimeout = true;
                }
            }
        }

        // The caller's data source is saved for restoration.
        var tempDataSource = @this.DataSource;

        @this.DataSource = dt;
        @this.IgnoreMappingErrors = true;
        @this.CaseSensitive2 = true;
        DbContextExtensions.ApplyBulkOperationOptions(@this, context);
        // The data source and flags are set first so that options and post-configuration see them.
        BulkOperationState.ApplyPostConfiguration(@this);

        if (@this.IsQueryable)
        {
            BulkMappingExtensions.ConfigureColumnDirections(@this, list);
        }

        // Configured key names take precedence. Otherwise anonymousColumn names become the keys
        // once, and anonymousColumn is then set to null.
        if (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0)
        {
            if (@this.anonymousColumn != null && @this.anonymousColumn.Count > 0)
            {
                @this.ColumnPrimaryKeyNames = new List<string>();
                @this.ColumnPrimaryKeyNames.AddRange(@this.anonymousColumn);
                @this.anonymousColumn = null;
                @this.isMergeEnabled = true;
            }
        }

        // Execute
        @this.BulkMerge();
        // The original data source is restored right after the merge.
        @this.DataSource = tempDataSource;

        if (isConnectionDisableByUserWillHandle)
        {
            DbContextExtensions.CloseConnection(@this.Connection, context);
        }

        // Parallel read-back copies row i of the DataTable into list[i] for each Output or
        // InputOutput column, using reflection on the group's type.
        if (@this.UseParallel)
        {
            var dataTable = (DataTable)dt;
            foreach (var column in @this.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output ||
                    column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var propertyInfo = type.GetProperty(column.SourceName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        propertyInfo.SetValue(list[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        // Mappings generated by AutoMapColumns are removed after the read-back has used them.
        if (shouldResetMapping)
        {
            @this.ColumnMappings.Clear();
        }

        if (shouldResetDestinationTableName)
        {
            @this.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Synchronize dispatch mirrors merge: the entities are read once, empty input returns, and
    /// groups are formed by assignability or by the TPT mapping name.
    /// </summary>
    internal static void BulkSynchronize<T>(DbContext @this, BulkOperation<T> bulkOperation, IEnumerable<object> entities2) where T : class
    {
        // init
        var entities = entities2.ToList();

        // if no entities, don't perform anything
        if (entities.Count == 0) return;

        // T in queryable mode, otherwise the first entity's unproxied type.
        var type = bulkOperation.IsQueryable ? ObjectContext.GetObjectType(typeof(T)) : ObjectContext.GetObjectType(entities[0].GetType());

        // Get entities schema model
        var baseTypeSchema = ModelResourceExtensions.GetConceptualEntityType(@this, type.Name);
        // Inheritance mappings are refused for queryable lists.
        if (bulkOperation.IsQueryable)
        {
            if (baseTypeSchema.IsTPC || baseTypeSchema.IsTPH || baseTypeSchema.IsTPT)
            {
                throw new Exception(ErrorMessages.UntypedListTphTpcTptMessage);
            }
        }

        if (!baseTypeSchema.IsTPT)
        {
            // Get a list of type Tuple<type, storeEntityType> from entities2 base on its ObjectContext.GetObjectType
            // The result is order in such a way that inheritance are listed first.
            // Exa: Person / Person1
            var typeWithStoreEntityTypes = GetTypeHierarchy(@this, entities);
            // Base-first passes, where a base-type group includes its derived instances.
            foreach (var item in typeWithStoreEntityTypes)
            {
                // Get all entities which are assignable to the current type
                var entitiesTemp = entities.Where(i => item.Item1.IsAssignableFrom(ObjectContext.GetObjectType(i.GetType()))).ToList();

                // The concrete Type goes to the worker.
                BulkSynchronize(bulkOperation, @this, entitiesTemp, true, item.Item1, null);
            }
        }
        else
        {
            var baseTypeSchemaFull = baseTypeSchema;
            while (baseTypeSchemaFull.BaseType != null)
            {
                baseTypeSchemaFull = baseTypeSchemaFull.BaseType;
            }

            if (bulkOperation.IsQueryable)
            {
                // One mapping named like T is required, otherwise throws.
                var baseTypes = baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.Where(i => typeof(T).Name == i.Name);

                if (baseTypes.Count() == 1)
                {
                    var entitiesFinal = entities.ToList();
                    BulkSynchronize(bulkOperation, @this, entitiesFinal, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            {
                // Exact type-name grouping per TPT mapping.
                baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(i =>
                {
                    // Get all object from entities2 matching the schemaEntityType
                    var entitiesTemp = entities.Where(j => ObjectContext.GetObjectType(j.GetType()).Name == i.Name).ToList();

                    BulkSynchronize(bulkOperation, @this, entitiesTemp, true, null, null);
                });
            }
        }
    }

    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="context">The context.</param>
    /// <param name="entities">The entities.</param>
    public static void BulkSynchronize<T>(BulkOperation<T> @this, DbContext context, IEnumerable<object> entities) where T : class
    {
        // Reordered forwarder to the DbContext-first dispatcher.
        BulkSynchronize(context, @this, entities);
    }

    /// <summary>
    /// Synchronizes one homogeneous group. It has neither an include-graph nor a store-function
    /// step and builds its default mappings inline, in the same way as delete.
    /// </summary>
    internal static void BulkSynchronize<T>(BulkOperation<T> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName = null) where T : class
    {
        // Empty groups return, which also guards list[0].
        if (list.Count == 0) return;

        List<string> notMappedColumns = null;
        // Queryable mode sets the Type to T and gathers column names from the list.
        if (@this.IsQueryable)
        {
            type = typeof (T);
            notMappedColumns = BulkMappingExtensions.GetColumnNamesFromFirst(@this, list);
        }

        // Falls back to the first element's unproxied type.
        if (type == null && typeName == null)
        {
            type = ObjectContext.GetObjectType(list[0].GetType());
        }

        if (typeName == null)
        {
            typeName = type.Name;
        }

        // EntityType is set before the model lookup.
        @this.EntityType = type;

        // Check functions
        var @object = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(i => i.Name == typeName);

        // An unknown type name raises an exception before the connection is touched.
        if (@object == null) throw new Exception("Entity not found in model.");

        // Start connection
        bool isConnectionDisableByUserWillHandle = false;
        // Opens the connection only if closed and remembers that it did, so it can close it later.
        if (@this.Connection.State == ConnectionState.Closed)
        {
            isConnectionDisableByUserWillHandle = true;
            DbContextExtensions.OpenConnection(@this.Connection, context);
        }

        object dt;

        // Create command and execute
        if (@this.UseParallel)
        {
            // Parallel mode needs a DataTable and refuses queryable lists.
            if (@this.IsQueryable)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }

            if (type != null)
            {
                dt = DbContextExtensions.ToDataTable(context, list, type, false, true);
            }
            else
            {
                dt = DbContextExtensions.ToDataTable(context, list, typeName, false, true);
            }

        }
        else
        {
            if (type != null)
            {
                // Serial mode builds the source with the queryable column names.
                dt = DbContextExtensions.ToDataSource(context, list, type, null, false, true, notMappedColumns, false);
            }
            else
            {
                dt = DbContextExtensions.ToDataSource(context, list, typeName, null, false, true, notMappedColumns, false);
            }
        }

        // Auto add mapped column
        bool shouldResetMapping = false;
        bool shouldResetDestinationTableName = false;
        // Default mappings are built only when the caller configured no columns at all, and they
        // are cleared after execution.
        if (@this.ColumnMappings.Count == 0 && @this.ColumnInputExpression == null && @this.ColumnInputOutputExpression == null &&
            (@this.ColumnInputNames == null || @this.ColumnInputNames.Count == 0) &&
            (@this.ColumnInputOutputNames == null || @this.ColumnInputOutputNames.Count == 0))
        {
            shouldResetMapping = true;

            // Model pairs become input mappings and name overrides; a duplicate source column
            // makes ToDictionary throw.
            var mapping = BulkCopyExtensions.GetColumnMappings(context, typeName).ToList();
            mapping.ForEach(i => ColumnMappingExtensions.Add(@this.ColumnMappings, i.SourceColumn, i.DestinationColumn));

            @this.ColumnNameOverrides = mapping.ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);

            // Add concurrency mapping
            if (@this.AllowConcurrency)
            {
                // Unlike delete, every row-version column is added as a new None-direction
                // concurrency mapping, without checking for an existing one.
                var scalarAccessors = @object.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsRowVersion);
                foreach (var scalarAccessor in scalarAccessors)
                {
                    @this.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                    {
                        IsConcurrencyColumn = true
                    });
                }
            }

            if (!@object.IsTPT || @object.BaseType == null)
            {
                // Identity columns are flagged outside derived TPT types. With
                // AutoMapOutputDirection on and SynchronizeKeepIdentity off, each becomes Output,
                // so its value is read back rather than sent.
                var scalarAccessors = @object.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.IsIdentity);
                foreach (var scalarAccessor in scalarAccessors)
                {
                    var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == scalarAccessor.AccessorPath);
                    if (columnMapping != null)
                    {
                        columnMapping.IsIdentity = true;
                        if (@this.AutoMapOutputDirection)
                        {
                            if (!@this.SynchronizeKeepIdentity)
                            {
                                columnMapping.Direction = ColumnMappingDirectionType.Output;
                            }
                        }
                    }
                }
            }

            // Add entity key column
            if (@this.ColumnPrimaryKeyExpression == null && (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0))
            {
                // Key columns are inferred from the root type only when the caller set none.
                var objectProprieties = @object;
                while (objectProprieties.BaseType != null)
                {
                    objectProprieties = objectProprieties.BaseType;
                }

                // All key properties of the root must be mapped before any is marked; otherwise
                // none is marked.
                if (objectProprieties.Properties.Where(i => i.IsPrimaryKey).All(i => @this.ColumnMappings.Exists(j => j.SourceName == i.Name)))
                {
                    foreach (var property in objectProprieties.Properties.Where(i => i.IsPrimaryKey))
                    {
                        @this.ColumnMappings.Find(i => i.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            // Caller mappings are kept; only the name overrides are refreshed from the model.
            @this.ColumnNameOverrides = BulkCopyExtensions.GetColumnMappings(context, typeName).ToList().ToDictionary(i => i.SourceColumn, i => i.DestinationColumn);
        }

        // Set default direction
        ColumnMappingDirectionType identity = ColumnMappingDirectionType.InputOutput;
        // Default directions follow the same rule as merge.
        ColumnMappingDirectionType notIdentity = ColumnMappingDirectionType.Output;
        if (!@this.AutoMapOutputDirection)
        {
            identity = ColumnMappingDirectionType.Input;
            notIdentity = ColumnMappingDirectionType.None;
        }

        // Set Primary Key and Identity column to be retrieved
        if (!@object.IsTPT || @object.BaseType == null)
        {
            // This block runs after the default mappings, so it can override the directions set
            // above, for generated and caller mappings alike.
            if (@object.IsTPC || @object.IsTPH || @object.Key.PropertyRefs.Any(i => i.Property.StoreGeneratedPattern == "Identity"))
            {
                if (@object.Key != null)
                {
                    // Existing key mappings become notIdentity for Identity keys unless
                    // SynchronizeKeepIdentity is set, and identity otherwise.
                    foreach (var propertyRef in @object.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = !@this.SynchronizeKeepIdentity && propertyRef.Property.StoreGeneratedPattern == "Identity" ? notIdentity : identity;
                        }
                    }
                }
                else
                {
                    // Without a key on the type, the root's key columns get identity direction and
                    // are added when missing.
                    var baseType = @object.BaseType;
                    while (baseType.BaseType != null)
                    {
                        baseType = baseType.BaseType;
                    }

                    foreach (var propertyRef in baseType.Key.PropertyRefs)
                    {
                        var columnMapping = @this.ColumnMappings.Find(i => i.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = identity;
                        }
                        else
                        {
                            var newColumnMapping = new ColumnMapping<T>(propertyRef.Name, TypeResolver.GetColumnName(propertyRef.Property.Name, @this), identity);
                            newColumnMapping.IsAutoMapped = true;
                            @this.ColumnMappings.Add(newColumnMapping);
                        }
                    }
                }
            }
        }

        // Set DestinationTableName
        if (string.IsNullOrEmpty(@this.DestinationTableName))
        {
            shouldResetDestinationTableName = true;
            // The table name is filled in only when empty, and cleared again at the end.
            @this.DestinationTableName = @object.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // Set BatchTimeout
        if (@this.BatchTimeout == 0)
        {
            // A zero timeout follows the same rule: largest of 120, CommandTimeout and
            // ConnectionTimeout, or ResetTimeout for a CommandTimeout of 0.
            if (context.Database.CommandTimeout != null)
            {
                if (context.Database.CommandTimeout != 0)
                {
                    @this.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    @this.BatchTimeout = Math.Max(@this.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    @this.ResetTimeout = true;
                }
            }
        }

        // Saves the caller's data source for restoration.
        var tempDataSource = @this.DataSource;

        @this.DataSource = dt;
        @this.IgnoreMappingErrors = true;
        @this.CaseSensitive2 = true;
        DbContextExtensions.ApplyBulkOperationOptions(@this, context);
        // Options and post-configuration run after the data source and flags are set.
        BulkOperationState.ApplyPostConfiguration(@this);

        if (@this.IsQueryable)
        {
            // Queryable lists get their column directions last.
            BulkMappingExtensions.ConfigureColumnDirections(@this, list);
        }

        // Execute
        @this.BulkSynchronize();
        // The original data source is restored right after execution.
        @this.DataSource = tempDataSource;

        // Closes only a connection this method opened.
        if (isConnectionDisableByUserWillHandle)
        {
            DbContextExtensions.CloseConnection(@this.Connection, context);
        }

        // Parallel read-back copies row i into list[i] for each Output or InputOutput mapping.
        if (@this.UseParallel)
        {
            var dataTable = (DataTable)dt;
            foreach (var column in @this.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output ||
                    column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var propertyInfo = type.GetProperty(column.SourceName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        propertyInfo.SetValue(list[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        // Default mappings are cleared after the read-back has used them.
        if (shouldResetMapping)
        {
            @this.ColumnMappings.Clear();
        }

        // The auto-filled table name is reset to empty.
        if (shouldResetDestinationTableName)
        {
            @this.DestinationTableName = "";
        }
    }

    /// <summary>
    /// Update dispatch follows the insert pattern: entities are read once, empty input returns, and
    /// groups are processed base-first or per TPT mapping.
    /// </summary>
    internal static void BulkUpdate<T>(DbContext @this, BulkOperation<T> bulkOperation, IEnumerable<object> entities2) where T : class
    {
        // init
        var entities = entities2.ToList();

        // if no entities, don't perform anything
        if (entities.Count == 0) return;

        // The lookup type is T in queryable mode, otherwise the first entity's unproxied type.
        var type = bulkOperation.IsQueryable ? ObjectContext.GetObjectType(typeof(T)) : ObjectContext.GetObjectType(entities[0].GetType());

        var baseTypeSchema = ModelResourceExtensions.GetConceptualEntityType(@this, type.Name);

        // Queryable updates refuse TPC, TPH and TPT.
        if (bulkOperation.IsQueryable)
        {
            if (baseTypeSchema.IsTPC || baseTypeSchema.IsTPH || baseTypeSchema.IsTPT)
            {
                throw new Exception(ErrorMessages.UntypedListTphTpcTptMessage);
            }
        }

        if (!baseTypeSchema.IsTPT)
        {
            // Get a list of type Tuple<type, storeEntityType> from entities2 base on its ObjectContext.GetObjectType
            // The result is order in such a way that inheritance are listed first.
            // Exa: Person / Person1
            var typeWithStoreEntityTypes = GetTypeHierarchy(@this, entities);
            // Each base-type group also contains the derived instances assignable to it.
            foreach (var item in typeWithStoreEntityTypes)
            {
                // Get all entities which are assignable to the current type
                var entitiesTemp = entities.Where(i => item.Item1.IsAssignableFrom(ObjectContext.GetObjectType(i.GetType()))).ToList();

                // The concrete Type is passed on for data source building and read-back.
                BulkUpdate(bulkOperation, @this, entitiesTemp, true, item.Item1, null);
            }
        }
        else
        {
            var baseTypeSchemaFull = baseTypeSchema;
            while (baseTypeSchemaFull.BaseType != null)
            {
                baseTypeSchemaFull = baseTypeSchemaFull.BaseType;
            }

            if (bulkOperation.IsQueryable)
            {
                // The whole list goes as one group only if exactly one mapping is named like T.
                var baseTypes = baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.Where(i => typeof(T).Name == i.Name);

                if (baseTypes.Count() == 1)
                {
                    var entitiesFinal = entities.ToList();
                    BulkUpdate(bulkOperation, @this, entitiesFinal, true, null, null);
                }
                else
                {
                    throw new Exception(ErrorMessages.UntypedListMultipleInheritanceMessage);
                }
            }
            else
            {
                // TPT groups are formed by exact type name per mapping.
                baseTypeSchemaFull.EntitySet.EntitySetMapping.EntityTypeMappings.ForEach(i =>
                {
                    // Get all object from entities2 matching the schemaEntityType
                    var entitiesTemp = entities.Where(j => ObjectContext.GetObjectType(j.GetType()).Name == i.Name).ToList();

                    BulkUpdate(bulkOperation, @this, entitiesTemp, true, null, null);
                });
            }
        }
    }

    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="context">The context.</param>
    /// <param name="entities">The entities.</param>
    public static void BulkUpdate<T>(BulkOperation<T> @this, DbContext context, IEnumerable<object> entities) where T : class
    {
        // Forwards with the DbContext first.
        BulkUpdate(context, @this, entities);
    }

    /// <summary>
    /// Updates one homogeneous group, with optional include-graph hand-off and store-function
    /// route, and with columns whose mapping allows nulls set to update only when a value is
    /// present.
    /// </summary>
    internal static void BulkUpdate<T>(BulkOperation<T> @this, DbContext context, List<object> list, bool isManager, Type type = null, string typeName = null) where T : class
    {
        // Returns on an empty group, which also keeps list[0] valid.
        if (list.Count == 0) return;

        List<string> notMappedColumns = null;
        // Queryable mode uses T and the list's column names.
        if (@this.IsQueryable)
        {
            type = typeof (T);
            notMappedColumns = BulkMappingExtensions.GetColumnNamesFromFirst(@this, list);
        }

        // Falls back to the first element's unproxied type.
        if (type == null && typeName == null)
        {
            type = ObjectContext.GetObjectType(list[0].GetType());
        }

        if (typeName == null)
        {
            typeName = type.Name;
        }

        // EntityType is set before the hand-off below, so a cast call receives an operation
        // already carrying the group's type.
        @this.EntityType = type;


        // When a builder exists and the group's type is not T, BulkUpdateCast closed over that
        // type handles the group and this call returns; otherwise the builder runs here.
        if (@this.IncludeGraphOperationBuilder != null)
        {
            if (type != typeof(T))
            {
                typeof(PublicInternalBulkOperationManager)
                    .GetMethod("BulkUpdateCast", BindingFlags.Public | BindingFlags.Static)
                    .MakeGenericMethod(type)
                    .Invoke(null, new object[] {
                        @this, context, list, isManager, type, typeName
                    });
                return;
            }

            // Execute entityFramework include operation 
            @this.IncludeGraphOperationBuilder(@this);
        }

        // Check functions
        var @object = DbContextExtensions.GetModel(context).ConceptualModel.EntityTypes.Find(i => i.Name == typeName);

        // Fails when the type name is absent from the model.
        if (@object == null) throw new Exception("Entity not found in model.");

        if (!@this.DisableStoredProcedure)
        {
            // A mapped update function with a non-empty store name replaces the bulk update,
            // refuses queryable lists, and returns without opening a connection.
            if (@object.FunctionMapping != null && @object.FunctionMapping.UpdateFunction != null && !string.IsNullOrEmpty(@object.FunctionMapping.Update.StoreFunctionName))
            {
                if (@this.IsQueryable)
                {
                    throw new Exception(ErrorMessages.UntypedListFunctionMappingMessage);
                }

                FunctionCommandExecutor.ExecuteUpdateFunction(@this, context, list, type);
                return;
            }
        }

        // Start connection
        bool isConnectionDisableByUserWillHandle = false;
        // Opens the connection only if it is closed and records that it did.
        if (@this.Connection.State == ConnectionState.Closed)
        {
            isConnectionDisableByUserWillHandle = true;
            DbContextExtensions.OpenConnection(@this.Connection, context);
        }

        // Create command and execute
        bool shouldResetMapping = false;
        // Declared before the data source is built; both flags are set below.
        bool shouldResetDestinationTableName = false;

        object dt;
        if (@this.UseParallel)
        {
            // Parallel updates need a DataTable for read-back and refuse queryable lists.
            if (@this.IsQueryable)
            {
                throw new Exception(ErrorMessages.UntypedListParallelMessage);
            }

            if (type != null)
            {
                dt = DbContextExtensions.ToDataTable(context, list, type, false, true);
            }
            else
            {
                dt = DbContextExtensions.ToDataTable(context, list, typeName, false, true);
            }


        }
        else
        {
            if (type != null)
            {
                // The serial path passes the queryable column names to ToDataSource.
                dt = DbContextExtensions.ToDataSource(context, list, type, null, false, true, notMappedColumns, false);
            }
            else
            {
                dt = DbContextExtensions.ToDataSource(context, list, typeName, null, false, true, notMappedColumns, false);
            }
        }

        // Auto add mapped column
        shouldResetMapping = MappingBuilder.AutoMapColumns(@this, context, @object, typeName, true, false);

        // Update calls AutoMapColumns with true, false just above. When the caller restricted the
        // input columns on a TPT type, ThrowOnError is set.
        if (@this.ColumnInputExpression != null || (@this.ColumnInputNames != null && @this.ColumnInputNames.Count > 0))
        {
            if (@object.IsTPT) @this.ThrowOnError = true;
        }

        // Each mapping whose destination column is marked UseIsNullColumn in the table fragment
        // gets the UpdateIfNotNull formula. The match is by destination column name, and columns
        // with no mapping are skipped.
        var scalarAccessors = @object.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(i => i.UseIsNullColumn);
        foreach (var scalarAccessor in scalarAccessors)
        {
            var columnMapping = @this.ColumnMappings.Find(i => i.DestinationName == scalarAccessor.ColumnName);
            if (columnMapping != null)
            {
                columnMapping.FormulaType = ColumnMappingFormulaType.UpdateIfNotNull;
            }
        }

        // Set DestinationTableName
        if (string.IsNullOrEmpty(@this.DestinationTableName))
        {
            shouldResetDestinationTableName = true;
            // The store table name is filled in only when the caller gave none.
            @this.DestinationTableName = @object.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context, null, null);
        }

        // Set BatchTimeout
        if (@this.BatchTimeout == 0)
        {
            // A zero timeout follows the same rule as the other workers: largest of 120,
            // CommandTimeout and ConnectionTimeout, or ResetTimeout for a CommandTimeout of 0.
            if (context.Database.CommandTimeout != null)
            {
                if (context.Database.CommandTimeout != 0)
                {
                    @this.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    @this.BatchTimeout = Math.Max(@this.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    @this.ResetTimeout = true;
                }
            }
        }

        // Save data
        var tempDataSource = @this.DataSource;

        // The data source and flags are set before the option and post-configuration calls see
        // them.
        @this.DataSource = dt;
        @this.IgnoreMappingErrors = true;
        @this.CaseSensitive2 = true;
        DbContextExtensions.ApplyBulkOperationOptions(@this, context);
        BulkOperationState.ApplyPostConfiguration(@this);

        if (@this.IsQueryable)
        {
            // Queryable lists get their column directions after everything else.
            BulkMappingExtensions.ConfigureColumnDirections(@this, list);
        }

        // anonymousColumn names become the key names only when no key names exist, and
        // anonymousColumn is then set to null.
        if (@this.ColumnPrimaryKeyNames == null || @this.ColumnPrimaryKeyNames.Count == 0)
        {
            if (@this.anonymousColumn != null && @this.anonymousColumn.Count > 0)
            {
                @this.ColumnPrimaryKeyNames = new List<string>();
                @this.ColumnPrimaryKeyNames.AddRange(@this.anonymousColumn);
                @this.anonymousColumn = null;
                @this.isMergeEnabled = true;
            }
        }
        
        // Execute
        @this.BulkUpdate();
        // The caller's data source is restored right after the update.
        @this.DataSource = tempDataSource;

        // Closes only a connection this method opened.
        if (isConnectionDisableByUserWillHandle)
        {
            DbContextExtensions.CloseConnection(@this.Connection, context);
        }

        // The table name is cleared here, before the read-back, which does not depend on it.
        if (shouldResetDestinationTableName)
        {
            @this.DestinationTableName = "";
        }

        // Parallel read-back writes row i of the DataTable into list[i] for each Output or
        // InputOutput mapping, using the group's type.
        if (@this.UseParallel)
        {
            var dataTable = (DataTable)dt;
            foreach (var column in @this.ColumnMappings)
            {
                if (column.Direction == ColumnMappingDirectionType.Output ||
                    column.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var propertyInfo = type.GetProperty(column.SourceName,
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        propertyInfo.SetValue(list[i], dataTable.Rows[i][column.SourceName], null);
                    }
                }
            }
        }

        // Mappings generated by AutoMapColumns are removed last.
        if (shouldResetMapping)
        {
            @this.ColumnMappings.Clear();
        }
    }

    /// <summary>
    /// Builds the ordered, duplicate-free list of CLR types, each paired with its conceptual entity
    /// type, that covers every entity and all of its mapped base types, base types first. For
    /// example, Person1 and Person2 entities that both derive from Person give Person, Person1,
    /// Person2.
    /// </summary>
    internal static List<Tuple<Type, SchemaEntityType>> GetTypeHierarchy<T0>(DbContext @this, List<T0> entities) where T0 : class
    {
        // Distinct entity types, each followed up to its root type
        var types = entities.Select(i => ObjectContext.GetObjectType(i.GetType())).Distinct().ToList();
        // Distinct runtime types, unwrapped from proxies, are each followed through their CLR base
        // chain.
        var model = DbContextExtensions.GetModel(@this);
        var result = new List<Tuple<Type, SchemaEntityType>>();
        // Records the types already emitted, so a shared base such as Person appears only once in
        // the result.
        var addedTypes = new HashSet<Type>();

        foreach (var entityType in types)
        {
            var currentType = entityType;
            var hierarchy = new List<Tuple<Type, SchemaEntityType>>();

            // Walks BaseType up to object and keeps only types whose short name exists in the
            // conceptual model, so non-entity bases and object itself are dropped.
            do
            {
                if (DbContextExtensions.GetModel(@this).ConceptualModel.EntityTypesDictionary.ContainsKey(currentType.Name))
                {
                    hierarchy.Add(new Tuple<Type, SchemaEntityType>(currentType, model.ConceptualModel.EntityTypesDictionary[currentType.Name]));
                }

                currentType = currentType.BaseType;
            } while (currentType != null);

            // Base types come first
            hierarchy.Reverse();

            // Base-first items are appended only if not already present. For Person2 after
            // Person1, Person is skipped and only Person2 is added.
            foreach (var item in hierarchy)
            {
                if (!addedTypes.Contains(item.Item1))
                {
                    addedTypes.Add(item.Item1);
                    result.Add(item);
                }
            }
        }

        return result;
    }
}
