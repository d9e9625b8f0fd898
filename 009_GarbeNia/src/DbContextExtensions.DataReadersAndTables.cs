/*
 * Turns in-memory entity lists into ADO.NET shapes for bulk work: lazily read IDataReader objects
 * and filled DataTable or DataSet objects, all driven by the conceptual entity found in the
 * context's model, either by CLR type or by entity name. Each builder first materializes the input
 * and resolves a typeof(object) request from the first item's runtime type. It then validates the
 * inheritance mapping, adds scalar columns and an optional zzz_entity column, and finally deals
 * with DbGeometry, DbGeography and HierarchyId columns. ToDataSet splits inheritance lists into
 * one table per runtime type. The file also recovers the ObjectContext behind a LINQ query, runs
 * per-context queued actions, and routes ObjectContext bulk deletes to the DbContext overloads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Objects;
using System.Linq;
using System.Reflection;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions;

/// <summary>A DbContext extensions.</summary>
public static partial class DbContextExtensions
{
    #region IList

    /// <summary>
    /// Builds a reader whose rows are served through delegates over the materialized list rather
    /// than copied into a table first. keyOnly narrows the columns and is also handed to the build
    /// state as IncludeNulls. result becomes the state's KeyValues.
    /// </summary>
    internal static IDataReader CreateDataReader<T0>(this DbContext dataContext, IEnumerable<T0> ilist, Type type, List<object> result, bool keyOnly = false, bool addEntityColumn = false, List<string> entityColumnsName = null, bool includeAllColumns = false)
    {
        Type plistType = type;

        if (plistType == null)
            throw new Exception("Type cannot be null");

        // Materializes the input once so the count, the first item, the type checks and the later
        // delegates all work over the same items.
        List<T0> plistConverted = ObjectExtensions.ToOptimizedList(ilist, 0);

        // A typeof(object) request means the type is taken from the items themselves; with no
        // items there is nothing to infer, so an empty reader is returned instead of throwing.
        if (plistType == typeof(object))
        {
            if (plistConverted.Count == 0)
                return new EntityDataReader();

            plistType = plistConverted[0].GetType();
        }

        // Maps a runtime proxy type to its entity type so the model lookup below matches; for
        // example, a proxy subclass of Order resolves to Order.
        plistType = ObjectContext.GetObjectType(plistType);

        SchemaEntityType entity = GetModel(dataContext).ConceptualModel.EntityTypes.Find(item => item.ClrTypeAvailable(plistType));

        if (entity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", plistType.Name));

        // A TPC type with no base type is rejected here, and the message points callers to
        // ToDataSet with inheritance.
        if (entity.IsTPC && entity.BaseType == null)
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");

        // For TPH every item must have exactly the resolved type, because one column set is built
        // from that single entity; for example, a list typed Animal that holds a Dog throws.
        if (entity.IsTPH && plistConverted.Any(item => item.GetType() != plistType))
            throw new Exception(string.Format("All TPH entity must be from the same type: {0}", plistType.Name));

        EntityDataReader dr = new EntityDataReader(plistConverted.Count);
        // Column accessors come from the entity's scalar properties, filtered by keyOnly, the
        // requested column names and includeAllColumns.
        ScalarMappingBuilder.CollectScalarAccessors(dr, entity, keyOnly, entityColumnsName, includeAllColumns);

        // Add Entity?
        if (addEntityColumn)
            dr.Columns.Add(new ReaderColumn("zzz_entity", typeof(object)));

        // Runs after the optional entity column is added, so that column is scanned too, though
        // its object type never matches the spatial type names.
        ExcludeSpatialColumns(dr, dataContext);

        // Each row is read from the entity at the reader's position; values read back (such as
        // identities) are written onto that entity, which the getter hands out by position.
        var state = new ReaderBuildContext<T0> { EntityType = plistType, Context = dataContext, Entities = plistConverted, EntityModel = entity, KeyValues = result, IncludeNulls = keyOnly, PropertyNames = entityColumnsName, IncludeAll = includeAllColumns, PropertyMap = dr };
        // All three delegates belong to the same state object, so the row factory, setter and
        // getter share one entity list and one model entity.
        dr.RowFactory = state.CreateBatch;
        dr.ValueSetter = state.SetPropertyValue;
        dr.ValueGetter = state.GetEntity;

        return dr;
    }

    #endregion

    #region IQueryable

    /// <summary>
    /// Same flow as CreateDataReader, but the conceptual entity is found by its name. Unlike the
    /// type-based version, it does not check that TPH items share one runtime type.
    /// </summary>
    internal static IDataReader CreateDataReaderByName<T0>(this DbContext dataContext, IEnumerable<T0> ilist, string typeName, List<object> result, bool keyOnly = false, bool addEntityColumn = false, List<string> entityColumnsName = null, bool includeAllColumns = false)
    {
        string plistTypeName = typeName;

        if (plistTypeName == null)
            throw new Exception("Type cannot be null");

        List<T0> plistConverted = ObjectExtensions.ToOptimizedList(ilist, 0);

        // OBJECT
        if (plistTypeName == typeof(object).Name)
        {
            if (plistConverted.Count == 0)
                return new EntityDataReader();

            Type plistType = plistConverted[0].GetType();

            plistTypeName = ObjectContext.GetObjectType(plistType).Name;
        }

        // Matches on the conceptual entity's Name alone, using exact ordinal string equality.
        SchemaEntityType entity = GetModel(dataContext).ConceptualModel.EntityTypes.Find(item => item.Name == plistTypeName);

        if (entity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", plistTypeName));

        if (entity.IsTPC && entity.BaseType == null)
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");

        EntityDataReader dr = new EntityDataReader(plistConverted.Count);
        ScalarMappingBuilder.CollectScalarAccessors(dr, entity, keyOnly, entityColumnsName, includeAllColumns);

        // Add Entity?
        if (addEntityColumn)
            dr.Columns.Add(new ReaderColumn("zzz_entity", typeof(object)));

        ExcludeSpatialColumns(dr, dataContext);

        var state = new NamedReaderBuildContext<T0> { EntityName = plistTypeName, Context = dataContext, Entities = plistConverted, EntityModel = entity, KeyValues = result, IncludeNulls = keyOnly, PropertyNames = entityColumnsName, IncludeAll = includeAllColumns, PropertyMap = dr };
        dr.RowFactory = state.CreateBatch;
        dr.ValueSetter = state.SetPropertyValue;
        dr.ValueGetter = state.GetEntity;

        return dr;
    }

    #endregion

    /// <summary>
    /// Collects reader columns whose CLR type name is DbGeometry, DbGeography or HierarchyId and
    /// assigns that list to the reader's columnList. A store command is created only when the first
    /// such column is found, to learn the provider type.
    /// </summary>
    internal static void ExcludeSpatialColumns(EntityDataReader dr, DbContext dataContext)
    {
        DbCommand command = null;
        List<ReaderColumn> spatialColumns = new List<ReaderColumn>();
        bool? isPgSqlCommand = null;

        foreach (ReaderColumn column in dr.Columns)
        {
            if (column.DataType.Name != "DbGeometry" && column.DataType.Name != "DbGeography" && column.DataType.Name != "HierarchyId")
                continue;

            if (!isPgSqlCommand.HasValue)
            {
                command = EntityExtensions.CreateStoreCommand(GetObjectContext(dataContext));
                // The provider is detected by the command's type name. For a PgSqlCommand the
                // method returns at once and leaves columnList untouched.
                isPgSqlCommand = command.GetType().Name == "PgSqlCommand";

                if (isPgSqlCommand.Value)
                    return;
            }

            spatialColumns.Add(column);
        }

        // Any collected column requires the SQL types assembly to be loaded, so its absence is
        // reported before the list is assigned.
        if (spatialColumns.Count > 0 && !EntityFrameworkManager.SqlTypeAssemblyReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (support@vendor.example).");

        // With no matching columns, this assigns an empty list.
        dr.columnList = spatialColumns;
    }

    /// <summary>Converts a list to a dataSet.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="list">The list to act on.</param>
    /// <returns>List as a DataSet.</returns>
    public static DataSet ToDataSet<T>(this DbContext dataContext, IEnumerable<T> list)
    {
        Type type = typeof(T);
        // Without inheritance, the whole list becomes a single table.
        return dataContext.ToDataSet(list, type, false);
    }

    /// <summary>Converts a list to a dataSet.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="dataContext">Context for the data.</param>
    /// <param name="list">The list to act on.</param>
    /// <param name="includeInheritance">True to include, false to exclude the inheritance.</param>
    /// <returns>List as a DataSet.</returns>
    public static DataSet ToDataSet<T>(this DbContext dataContext, IEnumerable<T> list, bool includeInheritance)
    {
        Type type = typeof(T);
        return dataContext.ToDataSet(list, type, includeInheritance);
    }

    /// <summary>Converts a items to a dataSet.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="dataContext">Context for the data.</param>
    /// <param name="items">The items to act on.</param>
    /// <param name="type">The type.</param>
    /// <param name="includeInheritance">True to include, false to exclude the inheritance.</param>
    /// <returns>Items as a DataSet.</returns>
    public static DataSet ToDataSet<T>(this DbContext dataContext, IEnumerable<T> items, Type type, bool includeInheritance)
    {
        // With includeInheritance and an entity mapped as TPC, TPH or TPT, the result holds one
        // table per distinct runtime type among the items. For TPT it also holds a table of all
        // items for the first type's base type. Otherwise a single table is returned.
        DataSet dataSet = new DataSet();

        Type plistType = type;

        if (!includeInheritance)
        {
            dataSet.Tables.Add(dataContext.ToDataTable(items, plistType));
            return dataSet;
        }

        List<T> plist = ObjectExtensions.ToOptimizedList(items, 0);

        // As in the builders, an object element type is replaced by the first item's runtime type,
        // and an empty list gives an empty DataSet.
        if (plistType == typeof(object))
        {
            if (plist.Count == 0)
                return dataSet;

            plistType = plist[0].GetType();
        }

        plistType = ObjectContext.GetObjectType(plistType);

        SchemaEntityType entity = GetModel(dataContext).ConceptualModel.EntityTypes.Find(item => item.ClrTypeAvailable(plistType));

        // Entity types without inheritance mapping need no split.
        if (!(entity.IsTPC || entity.IsTPH || entity.IsTPT))
        {
            dataSet.Tables.Add(dataContext.ToDataTable(plist, plistType));
            return dataSet;
        }

        // Each distinct runtime type gets its own table, built only from items of exactly that
        // type; for example, items Car, Truck, Car yield a Car table from two items and a Truck
        // table from one.
        List<Type> typeList = plist.Select(item => item.GetType()).Distinct().ToList();
        foreach (Type itemType in typeList)
        {
            dataSet.Tables.Add(dataContext.ToDataTable(plist.Where(item => item.GetType() == itemType), itemType));
        }

        if (entity.IsTPT)
        {
            // The base type's table is built from every item. Only the first distinct type's
            // BaseType is used, and nothing is added when it is null.
            if (typeList.Count > 0 && typeList[0].BaseType != null)
            {
                dataSet.Tables.Add(dataContext.ToDataTable(plist, typeList[0].BaseType));
            }
        }

        return dataSet;
    }

    /// <summary>Converts a list to a dataTable.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="list">The list to act on.</param>
    /// <returns>List as a DataTable.</returns>
    public static DataTable ToDataTable<T>(this DbContext dataContext, IEnumerable<T> list)
    {
        Type type = typeof(T);
        // T is the static type. When T is object, BuildDataTable falls back to the first item's
        // runtime type. No result list is passed.
        return dataContext.BuildDataTable(list, type, null);
    }

    /// <summary>Converts a list to a dataTable.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="list">The list to act on.</param>
    /// <param name="type">The type.</param>
    /// <param name="keyOnly">(Optional)</param>
    /// <param name="addEntityColumn">true to add entity column, false to exclude entity column</param>
    /// <returns>List as a DataTable.</returns>
    public static DataTable ToDataTable<T>(this DbContext dataContext, IEnumerable<T> list, Type type, bool keyOnly = false, bool addEntityColumn = false)
    {
        // Passes a null result, so nothing is collected for the caller during the fill.
        return dataContext.BuildDataTable(list, type, null, keyOnly, addEntityColumn);
    }

    /// <summary>Converts a list to a dataTable.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="dataContext">Context for the data.</param>
    /// <param name="list">The list to act on.</param>
    /// <param name="typeName">Type of the type.</param>
    /// <param name="keyOnly">(Optional)</param>
    /// <param name="addEntityColumn">true to add entity column, false to exclude entity column</param>
    /// <returns>List as a DataTable.</returns>
    public static DataTable ToDataTable<T>(this DbContext dataContext, IEnumerable<T> list, string typeName, bool keyOnly = false, bool addEntityColumn = false)
    {
        // Uses the name-based builder, so typeName must equal a conceptual entity name, or be
        // "Object" for inference.
        return dataContext.BuildDataTableByName(list, typeName, null, keyOnly, addEntityColumn);
    }

    internal static DataTable CreateDataTableForType<T0>(this DbContext dataContext, IEnumerable<T0> ilist, List<object> result, bool keyOnly = false)
    {
        Type type = typeof(T0);
        // Uses the compile-time T0 as the entity type and never adds the entity column, while
        // passing result through to the fill step.
        return dataContext.BuildDataTable(ilist, type, result, keyOnly, false);
    }

    #region IList

    /// <summary>
    /// Builds a filled table. It resolves and validates exactly as CreateDataReader does, then
    /// takes columns from the entity, fills every row eagerly, and finally retypes spatial columns.
    /// </summary>
    internal static DataTable BuildDataTable<T0>(this DbContext dataContext, IEnumerable<T0> ilist, Type type, List<object> result, bool keyOnly = false, bool addEntityColumn = false)
    {
        Type plistType = type;
        if (plistType == null)
            throw new Exception("Type cannot be null");

        List<T0> plistConverted = ObjectExtensions.ToOptimizedList(ilist, 0);

        if (plistType == typeof(object))
        {
            if (plistConverted.Count == 0)
                return new System.Data.DataTable();

            plistType = plistConverted[0].GetType();
        }

        plistType = ObjectContext.GetObjectType(plistType);

        SchemaEntityType entity = GetModel(dataContext).ConceptualModel.EntityTypes.Find(item => item.ClrTypeAvailable(plistType));

        if (entity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", plistType.Name));

        if (entity.IsTPC && entity.BaseType == null)
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");

        if (entity.IsTPH && plistConverted.Any(item => item.GetType() != plistType))
            throw new Exception(string.Format("All TPH entity must be from the same type: {0}", plistType.Name));

        // create blank row
        DataTable dt = new System.Data.DataTable { TableName = entity.Name };
        // The column set comes from the entity, reduced to keys when keyOnly is set. A requested
        // zzz_entity column is appended after these scalar columns.
        EntityBulkTableBuilder.AddScalarColumns(dt, entity, keyOnly);

        // Add Entity?
        if (addEntityColumn)
            dt.Columns.Add("zzz_entity", typeof(object));

        // Inject data into the row
        EntityBulkTableBuilder.FillEntityRows(dataContext, plistConverted, dt, entity, result, keyOnly);

        // Must run after the fill, since it copies existing row values into the replacement
        // columns; the replaced spatial columns end up after zzz_entity.
        RemoveSpatialColumns(dt);

        return dt;
    }

    #endregion

    #region IQueryable

    /// <summary>
    /// Name-based counterpart of BuildDataTable. It matches the entity by name and skips the TPH
    /// same-type check.
    /// </summary>
    internal static DataTable BuildDataTableByName<T0>(this DbContext dataContext, IEnumerable<T0> ilist, string typeName, List<object> result, bool keyOnly = false, bool addEntityColumn = false)
    {
        string plistTypeName = typeName;
        if (plistTypeName == null)
            throw new Exception("Type cannot be null");

        List<T0> plistConverted = ObjectExtensions.ToOptimizedList(ilist, 0);

        // OBJECT
        if (plistTypeName == typeof(object).Name)
        {
            if (plistConverted.Count == 0)
                return new System.Data.DataTable();

            Type plistType = plistConverted[0].GetType();

            plistTypeName = ObjectContext.GetObjectType(plistType).Name;
        }

        SchemaEntityType entity = GetModel(dataContext).ConceptualModel.EntityTypes.Find(item => item.Name == plistTypeName);

        if (entity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", plistTypeName));

        if (entity.IsTPC && entity.BaseType == null)
            throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");

        // create blank row
        DataTable dt = new System.Data.DataTable { TableName = entity.Name };
        EntityBulkTableBuilder.AddScalarColumns(dt, entity, keyOnly);

        // Add Entity?
        if (addEntityColumn)
            dt.Columns.Add("zzz_entity", typeof(object));

        // Inject data into the row
        EntityBulkTableBuilder.FillEntityRows(dataContext, plistConverted, dt, entity, result, keyOnly);

        // Retyping happens only after the rows are filled, so the copied values are preserved.
        RemoveSpatialColumns(dt);

        return dt;
    }

    #endregion

    /// <summary>
    /// Replaces every DbGeometry, DbGeography or HierarchyId column with an object-typed column of
    /// the same name that holds the same values. Nothing happens when the table has no such column.
    /// </summary>
    internal static void RemoveSpatialColumns(DataTable dt)
    {
        // Matching columns are gathered first because the column collection is changed while
        // replacing them, which cannot be done inside the foreach over dt.Columns.
        List<DataColumn> spatialColumns = new List<DataColumn>();

        foreach (DataColumn column in dt.Columns)
        {
            if (column.DataType.Name == "DbGeometry" || column.DataType.Name == "DbGeography" || column.DataType.Name == "HierarchyId")
                spatialColumns.Add(column);
        }

        if (spatialColumns.Count > 0)
        {
            if (!EntityFrameworkManager.SqlTypeAssemblyReady)
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (support@vendor.example).");

            foreach (DataColumn column in spatialColumns)
            {
                // Add appends the working column at the end, so after renaming, the replaced
                // column moves to the last position; for example, Id, Shape, Name becomes Id,
                // Name, Shape.
                string workingColumnName = "ZZZWorking_" + column.ColumnName;
                DataColumn workingColumn = dt.Columns.Add(workingColumnName, typeof(object));

                foreach (DataRow row in dt.Rows)
                {
                    // Values are copied before the original column is removed, since removing a
                    // column drops its data.
                    row[workingColumn] = row[column];
                }

                dt.Columns.Remove(column);
                // Renaming can only happen once the original is gone, because a DataTable rejects
                // duplicate column names.
                workingColumn.ColumnName = column.ColumnName;
            }
        }
    }

    /// <summary>Gets the context.</summary>
    /// <exception cref="Exception">
    /// Thrown when an exception error condition occurs.
    /// </exception>
    /// <typeparam name="TEntity">Type of the entity.</typeparam>
    /// <param name="query">The query to act on.</param>
    /// <returns>The context.</returns>
    public static ObjectContext GetContext<TEntity>(this IQueryable<TEntity> query) where TEntity : class
    {
        // A query that is already an ObjectQuery exposes its context directly. A DbQuery is
        // unwrapped by reflection through its InternalQuery and then its ObjectQuery property, and
        // a failure at any step throws the same message.
        ObjectQuery<TEntity> objectQuery = query as ObjectQuery<TEntity>;
        if (objectQuery == null)
        {
            DbQuery<TEntity> queryInfoPropertyValue = query as DbQuery<TEntity>;
            if (queryInfoPropertyValue == null)
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");

            // Both public and non-public instance members are searched, so a query type without
            // this property yields null and the exception below.
            PropertyInfo queryInfoPropertyContext = queryInfoPropertyValue.GetType().GetProperty("InternalQuery", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            if (queryInfoPropertyContext == null)
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");

            object internalQuery = queryInfoPropertyContext.GetValue(queryInfoPropertyValue, null);

            // The internal query's type is read at run time, so the second lookup is made on
            // whatever object InternalQuery returned.
            PropertyInfo internalQueryObjectContext = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            if (internalQueryObjectContext == null)
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");

            objectQuery = internalQueryObjectContext.GetValue(internalQuery, null) as ObjectQuery<TEntity>;
            if (objectQuery == null)
                throw new Exception("Could not find the context from the IQueryable expression. Are you sure this is coming from an Entity Framework Context?");
        }
        return objectQuery.Context;
    }

    internal static bool TryGetDbContext(this ObjectContext context, out DbContext dataContext)
    {
        dataContext = null;
        return false;
    }

    /// <summary>Executes the future action.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    public static void ExecuteFutureAction<T>(this T @this) where T : DbContext
    {
        // Actions run in the order they were queued, each receiving this context. Clearing
        // afterwards means each runs once. If an action throws, the clear is skipped and the queue
        // is kept.
        List<Action<DbContext>> queue = ContextActionRegistry.GetOrCreateActions(@this);

        if (queue.Count > 0)
        {
            // EXECUTING ACTIONS
            foreach (Action<DbContext> action in queue)
            {
                action.Invoke(@this);
            }
        }

        queue.Clear();
    }

    /// <summary>A DbContext extension method that adds future action.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    /// <param name="this">The @this to act on.</param>
    /// <param name="action">The action.</param>
    public static void FutureAction<T>(this T @this, Action<T> action) where T : DbContext
    {
        // The action is wrapped to fit the shared Action<DbContext> list and cast back to T when
        // invoked. It runs only when ExecuteFutureAction is called, not now.
        ContextActionRegistry.GetOrCreateActions(@this).Add(x =>
            {
                action((T)x);
            });
    }

    /// <summary>Bulk deletes the entities.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities, Action<EntityBulkOperation<T>> bulkOperationFactory) where T : class
    {
        // ObjectContext callers are routed to the DbContext overload through GetOrCreateDbContext.
        BulkDelete(GetOrCreateDbContext(@this), entities, bulkOperationFactory);
    }

    /// <summary>Bulk deletes the entities.</summary>
    /// <typeparam name="T">Generic type parameter.</typeparam>
    public static void BulkDelete<T>(this ObjectContext @this, IEnumerable<T> entities) where T : class
    {
        // Same routing as above, for the overload without an operation factory.
        BulkDelete(GetOrCreateDbContext(@this), entities);
    }
}
