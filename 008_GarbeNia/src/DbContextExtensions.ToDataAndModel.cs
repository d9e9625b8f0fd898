/*
 * Turns lists of entities into data readers, data tables and data sets laid out from the context's
 * conceptual model, and adds helpers for an async bulk save, provider database wrappers and a
 * cached model. Each builder settles the entity type, taking it from the first item when the
 * requested type is object, unwraps proxy types with ObjectContext.GetObjectType, finds the type
 * in the model from GetModel, checks inheritance rules and then lays out columns. Reader builders
 * return a BulkDataReader whose row and value callbacks are bound to a per-call state object, so
 * rows are produced on demand. Table builders fill a DataTable eagerly. GetModel keeps one model
 * per context type and connection string in EntityFrameworkManager.Cache, so later builders reuse
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using System.Collections;
using System.Data.Common;
using System.Data.Objects;
using System.Runtime.Caching;
using System.Threading;
using System.Threading.Tasks;
using DbModel = Z.EntityFramework.Extensions.Core.Infrastructure.DbModel;

public static partial class DbContextExtensions
{
    /// <summary>
    /// Runs the synchronous BulkSaveChanges on a thread-pool thread. The token is handed only to
    /// Task.Run, so it can stop the work before it starts but is not passed into BulkSaveChanges.
    /// ConfigureAwait(false) keeps the continuation off the caller's synchronization context.
    /// </summary>
    public static async Task BulkSaveChangesAsync(this DbContext @this, bool useEntityFrameworkPropagation, BulkOperationOptions options, CancellationToken cancellationToken)
    {
        await Task.Run(() =>
        {
            @this.BulkSaveChanges(useEntityFrameworkPropagation, options);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This and the other provider helpers below create a new wrapper bound to this context on
    /// every call. None of them is cached.
    /// </summary>
    public static MySqlDatabase MySqlDatabase(this DbContext @this)
    {
        return new MySqlDatabase(@this);
    }

    public static OracleDevArtDatabase OracleDevArtDatabase(this DbContext @this)
    {
        return new OracleDevArtDatabase(@this);
    }

    public static SqlCeDatabase SqlCeDatabase(this DbContext @this)
    {
        return new SqlCeDatabase(@this);
    }

    public static SqlDatabase SqlDatabase(this DbContext @this)
    {
        return new SqlDatabase(@this);
    }

    public static SQLiteDatabase SQLiteDatabase(this DbContext @this)
    {
        return new SQLiteDatabase(@this);
    }

    public static DbModel GetModel(this DbContext @this)
    {
        #region DbContextExtensions.GetModel Code

        // The shared cache outlives any single context, which is what lets the model be reused
        // across context instances.
        var cache = EntityFrameworkManager.Cache;

        // Two contexts of the same type pointed at different databases get different hashes, so
        // they are given separate models.
        var connectionStringHashCode = GetConnectionStringHashCode(@this);

        // The key is built from the context type and the connection string hash, so only contexts
        // of the same type with the same connection string share one model.
        var key = "Z.EntityFramework.Extensions.GetModel;" + @this.GetType().FullName + ";" + connectionStringHashCode;

        // A hit returns the stored model without reloading it from the context.
        if (cache.Contains(key))
            return (DbModel) cache[key];

        // On a miss the model is built from this context's own metadata.
        var result = EdmxModelLoader.CreateDbModel(@this);

        // An empty CacheItemPolicy sets no expiration. If another call added the same key first,
        // Add keeps that entry and this call still returns the model it built itself.
        cache.Add(new CacheItem(key, result), new CacheItemPolicy());
        return result;

        #endregion
    }

    /// <summary>
    /// Returns Object context from the DbContext object.
    /// </summary>
    /// <param name="this">This <see cref="System.Data.Entity.DbContext"/> needed to retrieve the <see cref="System.Data.Objects.ObjectContext"/>.</param>
    /// <returns>The <see cref="System.Data.Objects.ObjectContext"/>.</returns>
    public static ObjectContext GetObjectContext(this DbContext @this)
    {
        // DbContext exposes its ObjectContext only through the explicitly implemented
        // IObjectContextAdapter, so the cast is needed to reach it.
        var adapter = ((IObjectContextAdapter)@this);
        return adapter.ObjectContext;
    }

    /// <summary>
    /// Uses the static type T as the entity type. When T is object, BuildDataReader infers the real
    /// type from the first item.
    /// </summary>
    public static IDataReader ToDataReader<T>(this DbContext @this, IEnumerable<T> list)
    {
        var type = typeof(T);
        return ToDataReader(@this, list, type);
    }

    /// <summary>
    /// Passes null for addedObjects, so the materializer's Keys stay null.
    /// </summary>
    public static IDataReader ToDataReader<T>(this DbContext @this, IEnumerable<T> list, Type type, bool keyOnly = false, bool addEntityColumn = false)
    {
        return BuildDataReader(@this, list, type, null, keyOnly, addEntityColumn);
    }

    /// <summary>
    /// Looks the entity up by name rather than by CLR type. The name "Object" makes
    /// BuildDataReaderByName infer the type from the first item.
    /// </summary>
    public static IDataReader ToDataReader<T>(this DbContext @this, IEnumerable<T> list, string typeName, bool keyOnly = false, bool addEntityColumn = false)
    {
        #region ToDataReader(this DbContext @this, IEnumerable<T> list)

        return BuildDataReaderByName(@this, list, typeName, null, keyOnly, addEntityColumn);

        #endregion
    }

    /// <summary>
    /// The only reader entry point here that forwards a caller list into the materializer's Keys.
    /// </summary>
    internal static IDataReader ToDataReaderOf<T>(this DbContext @this, IEnumerable<T> list, List<object> addedObjects, bool keyOnly = false)
    {
        var type = typeof(T);
        return BuildDataReader(@this, list, type, addedObjects, keyOnly);
    }

    internal static IDataReader BuildDataReader<T>(this DbContext @this, IEnumerable<T> list, Type type, List<object> addedObjects, bool keyOnly = false, bool addEntityColumn = false, List<string> addPropertyOrderAsColumns = null, bool entityKeyAddedAsConcurrency = false)
    {
        #region ToDataReader(this DbContext @this, IEnumerable<T> list)

        // The state carries everything the reader's callbacks need. Because those callbacks are
        // its own methods, it lives as long as the returned reader.
        var state = new EntityMaterializer<T>();
        state.EntityType = type;
        state.Context = @this;
        state.Keys = addedObjects;
        state.Flag = keyOnly;
        state.Names = addPropertyOrderAsColumns;
        state.Enabled = entityKeyAddedAsConcurrency;

        // Type information
        if (state.EntityType == null)
            throw new Exception("Type cannot be null");

        // Data information
        state.Entities = ObjectConversionExtensions.ToListOptimized(list, 0);
        
        // Name of the optional extra column appended when addEntityColumn is true.
        const string entity_column_name = "zzz_entity";

        // Guess the type from the list
        if (state.EntityType == typeof(object))
        {
            // With an empty list there is nothing to infer a type from, so a reader with no
            // columns is returned.
            if (state.Entities.Count == 0)
                return new BulkDataReader();

            var item = state.Entities[0];
            state.EntityType = item.GetType();
        }
        
        // Unwraps proxy types so that the name lookup in the model matches the mapped entity
        // rather than its generated subclass.
        state.EntityType = ObjectContext.GetObjectType(state.EntityType);

        // Model information
        var model = GetModel(state.Context);
        // The match rule lives in the state's IsEntityNamed predicate, which Find applies to each
        // conceptual entity type.
        state.SchemaEntity = model.ConceptualModel.EntityTypes.Find(state.IsEntityNamed);

        if (state.SchemaEntity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", state.EntityType.Name));

        // A TPC entity without a base type is rejected. The message points callers to ToDataSet
        // with inheritance, which splits rows by runtime type.
        if (state.SchemaEntity.IsTPC)
        {
            if (state.SchemaEntity.BaseType == null)
                throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        if (state.SchemaEntity.IsTPH)
        {
            // Each entity is tested with IsEntityTypeMismatch. A single mismatching item throws
            // before any column is built.
            if (state.Entities.Any(state.IsEntityTypeMismatch))
                throw new Exception(string.Format("All TPH entity must be from the same type: {0}", state.EntityType.Name));
        }

        // Create BulkCache
        state.Mapping = new BulkDataReader(state.Entities.Count);

        // Load in bulk cache all matching information
        RowMapper.AddScalarColumns(state.Mapping, state.SchemaEntity, state.Flag, state.Names, state.Enabled);

        // The entity column goes after all scalar columns, so it is the last column that
        // CollectSupportedColumns sees.
        if (addEntityColumn)
            state.Mapping.Columns.Add(new ReaderColumn(entity_column_name, typeof(object)));

        // This must run after every column has been added, because it rebuilds OrderedColumns from
        // the full column list.
        CollectSupportedColumns(state.Mapping, state.Context);

        // After these callbacks are wired, the reader pulls rows lazily through the state, so the
        // source list must stay unchanged while the reader is read.
        state.Mapping.RowLoader = state.CreateLoader;
        state.Mapping.ValueSetter = state.SetEntityValue;
        state.Mapping.ValueGetter = state.GetEntity;

        #endregion

        return state.Mapping;
    }

    /// <summary>
    /// Same flow as BuildDataReader, but the entity is matched by name. No TPH same-type check is
    /// made here.
    /// </summary>
    internal static IDataReader BuildDataReaderByName<T>(this DbContext @this, IEnumerable<T> list, string typeName, List<object> addedObjects, bool keyOnly = false, bool addEntityColumn = false, List<string> addPropertyOrderAsColumns = null, bool entityKeyAddedAsConcurrency = false)
    {
        #region ToDataReader(this DbContext @this, IEnumerable<T> list)

        var state = new NamedEntityMaterializer<T>();
        state.EntityName = typeName;
        state.Enabled = entityKeyAddedAsConcurrency;
        state.Flag = keyOnly;
        state.Context = @this;
        state.Names = addPropertyOrderAsColumns;
        state.Keys = addedObjects;

        // Type information
        if (state.EntityName == null)
            throw new Exception("Type cannot be null");

        // Data information
        state.Entities = ObjectConversionExtensions.ToListOptimized(list, 0);

        const string entity_column_name = "zzz_entity";

        // Guess the type from the list
        if (state.EntityName == typeof(object).Name)
        {
            if (state.Entities.Count == 0)
                return new BulkDataReader();

            var item = state.Entities[0];
            var type = item.GetType();
            // The inferred name comes from the unwrapped runtime type, so a proxy item yields its
            // mapped entity's name.
            state.EntityName = ObjectContext.GetObjectType(type).Name;
        }

        // Model information
        var model = GetModel(state.Context);
        state.SchemaEntity = model.ConceptualModel.EntityTypes.Find(state.IsEntityNamed);

        if (state.SchemaEntity == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", state.EntityName));

        if (state.SchemaEntity.IsTPC)
        {
            if (state.SchemaEntity.BaseType == null)
                throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // Create BulkCache
        state.Mapping = new BulkDataReader(state.Entities.Count);

        // Load in bulk cache all matching information
        RowMapper.AddScalarColumns(state.Mapping, state.SchemaEntity, state.Flag, state.Names, state.Enabled);

        if (addEntityColumn)
            state.Mapping.Columns.Add(new ReaderColumn(entity_column_name, typeof(object)));

        CollectSupportedColumns(state.Mapping, state.Context);

        state.Mapping.RowLoader = state.CreateLoader;
        state.Mapping.ValueSetter = state.SetEntityValue;
        state.Mapping.ValueGetter = state.GetEntity;
        #endregion

        return state.Mapping;
    }

    /// <summary>
    /// Picks out spatial and hierarchy columns into OrderedColumns. For example, with columns Id
    /// (int), Location (DbGeography) and Name (string), OrderedColumns becomes [Location] on
    /// providers other than PgSql.
    /// </summary>
    internal static void CollectSupportedColumns(BulkDataReader bulkCache, DbContext context)
    {
        #region Load in bulk cache all matching columns

        DbCommand command = null;
        var needKeepProperty = new List<ReaderColumn>();

        // Null means the provider has not yet been checked. The check runs only once, and only if
        // a spatial or hierarchy column exists.
        var useStoreTest = (bool?)null;

        foreach (var item in bulkCache.Columns)
        {
            // Keep only spatial and hierarchy columns
            if (item.FieldType.Name != "DbGeometry" && item.FieldType.Name != "DbGeography" && item.FieldType.Name != "HierarchyId")
                continue;

            if (!useStoreTest.HasValue)
            {
                // The command is created lazily, only so its runtime type name can show which
                // provider is in use.
                command = ObjectQueryFactory.CreateCommand(GetObjectContext(context));
                useStoreTest = command.GetType().Name == "PgSqlCommand";

                // For a PgSqlCommand the method returns at once and leaves OrderedColumns
                // untouched.
                if (useStoreTest.Value)
                    return;
            }

            // identified property
            needKeepProperty.Add(item);
        }

        // When any such column is kept, the SQL types assembly must already be loaded; otherwise
        // the call throws.
        if (needKeepProperty.Count > 0)
        {
            if (EntityFrameworkManager.IsSqlTypeLoaded == false)
                throw new Exception("SqlTypeAssembly could not be resolved. Please report us error to help us to fix this issue (support@vendor.example).");
        }

        // Replaces OrderedColumns even when the list is empty, which is the case whenever no
        // spatial or hierarchy column exists.
        bulkCache.OrderedColumns = needKeepProperty;
        #endregion
    }

    public static DataSet ToDataSet<T>(this DbContext @this, IEnumerable<T> list)
    {
        var type = typeof(T);
        return ToDataSet(@this, list, type, false);
    }

    public static DataSet ToDataSet<T>(this DbContext @this, IEnumerable<T> list, bool includeInheritance)
    {
        var type = typeof(T);
        return ToDataSet(@this, list, type, includeInheritance);
    }

    /// <summary>
    /// Without inheritance the result holds exactly one table, built from the requested type.
    /// </summary>
    public static DataSet ToDataSet<T>(this DbContext @this, IEnumerable<T> items, Type type, bool includeInheritance)
    {
        #region ToDataSet(this DbContext @this, IEnumerable<T> items)
        var result = new DataSet();
        var state = new DataSetState<T>();
        state.EntityType = type;

        if (!includeInheritance)
        {
            result.Tables.Add(@this.ToDataTable(items, state.EntityType));
            return result;
        }

        // Context information
        var context = @this;

        // Data information
        var list = ObjectConversionExtensions.ToListOptimized(items, 0);

        // Guess the type from the list
        if (state.EntityType == typeof(object))
        {
            // An empty list of type object yields a DataSet with no tables.
            if (list.Count == 0)
                return result;

            var item = list[0];
            state.EntityType = item.GetType();
        }

        state.EntityType = ObjectContext.GetObjectType(state.EntityType);

        // Model information
        var model = GetModel(context);
        var entityType = model.ConceptualModel.EntityTypes.Find(state.IsEntityNamed);

        // An entity with no TPC, TPH or TPT mapping still produces one table.
        if (!entityType.IsTPC && !entityType.IsTPH && !entityType.IsTPT)
        {
            result.Tables.Add(@this.ToDataTable(list, state.EntityType));
        }
        else
        {
            // Groups by distinct runtime type. For example, three Car and two Truck items give two
            // tables, one for each type, holding three and two rows.
            var types = list.Select<T, Type>(ObjectTypeCache<T>.Instance.GetObjectTypeOf).Distinct().ToList();

            foreach (var item in types)
            {
                var matcher = new ObjectTypeMatcher<T>();
                matcher.ObjectType = item;
                result.Tables.Add(@this.ToDataTable(list.Where(matcher.IsObjectType), matcher.ObjectType));
            }

            // For TPT a table of the first runtime type's base type is also added, built from the
            // whole list.
            if (entityType.IsTPT)
            {
                // types[0] exists only if the list had items, hence the count guard.
                if (types.Count > 0 && types[0].BaseType != null)
                    result.Tables.Add(@this.ToDataTable(list, types[0].BaseType));
            }
        }

        #endregion

        return result;
    }

    /// <summary>
    /// Uses the static type T. When T is object, BuildDataTable infers the type from the first
    /// item.
    /// </summary>
    public static DataTable ToDataTable<T>(this DbContext @this, IEnumerable<T> list)
    {
        var type = typeof(T);
        return ToDataTable(@this, list, type);
    }

    public static DataTable ToDataTable<T>(this DbContext @this, IEnumerable<T> list, Type type, bool keyOnly = false, bool addEntityColumn = false)
    {
        return BuildDataTable(@this, list, type, null, keyOnly, addEntityColumn);
    }

    /// <summary>
    /// Looks the entity up by name. The name "Object" makes the builder infer it from the first
    /// item.
    /// </summary>
    public static DataTable ToDataTable<T>(this DbContext @this, IEnumerable<T> list, string typeName, bool keyOnly = false, bool addEntityColumn = false)
    {
        #region ToDataTable(this DbContext @this, IEnumerable<T> list)

        return BuildDataTableByName(@this, list, typeName, null, keyOnly, addEntityColumn);

        #endregion
    }

    /// <summary>
    /// The only table entry point here that passes a caller list through to SetData as
    /// addedObjects.
    /// </summary>
    internal static DataTable ToDataTableOf<T>(this DbContext @this, IEnumerable<T> list, List<object> addedObjects, bool keyOnly = false)
    {
        var type = typeof(T);
        return BuildDataTable(@this, list, type, addedObjects, keyOnly);
    }

    /// <summary>
    /// Unlike the reader builder, this fills every row into the table before returning.
    /// </summary>
    internal static DataTable BuildDataTable<T>(this DbContext @this, IEnumerable<T> list, Type type, List<object> addedObjects, bool keyOnly = false, bool addEntityColumn = false)
    {
        #region ToDataTable(this DbContext @this, IEnumerable<T> list)

        var state = new EntityTableState<T>();
        state.EntityType = type;

        // Type information
        if (state.EntityType == null)
            throw new Exception("Type cannot be null");

        // Context information
        var context = @this;

        // Data information
        var entityList = ObjectConversionExtensions.ToListOptimized(list, 0);

        const string entity_column_name = "zzz_entity";

        // Guess the type from the list
        if (state.EntityType == typeof(object))
        {
            // An empty list gives an empty, unnamed table, because no entity could be resolved.
            if (entityList.Count == 0)
                return new DataTable();

            var item = entityList[0];
            state.EntityType = item.GetType();
        }

        state.EntityType = ObjectContext.GetObjectType(state.EntityType);

        // Model information
        var model = GetModel(context);
        var entityType = model.ConceptualModel.EntityTypes.Find(state.IsEntityNamed);

        if (entityType == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", state.EntityType.Name));

        if (entityType.IsTPC)
        {
            if (entityType.BaseType == null)
                throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        if (entityType.IsTPH)
        {
            if (entityList.Any(state.IsEntityTypeMismatch))
                throw new Exception(string.Format("All TPH entity must be from the same type: {0}", state.EntityType.Name));
        }

        // Create bulk data
        var dt = new DataTable { TableName = entityType.Name };

        // Load in table information and primary keys
        DataTableBuilder.SetColumns(dt, entityType, keyOnly);

        if (addEntityColumn)
            dt.Columns.Add(entity_column_name, typeof(object));

        // Rows are filled only after all columns exist, including the optional entity column.
        DataTableBuilder.SetData(@this, entityList, dt, entityType, addedObjects, keyOnly);

        // Runs last, on the fully populated table.
        BulkRetrieveOnlyMappingHavingModificationInformation(dt);

        return dt;

        #endregion
    }

    /// <summary>
    /// Same flow as BuildDataTable but matched by entity name. No TPH same-type check is made here.
    /// </summary>
    internal static DataTable BuildDataTableByName<T>(this DbContext @this, IEnumerable<T> list, string typeName, List<object> addedObjects, bool keyOnly = false, bool addEntityColumn = false)
    {
        #region ToDataTable(this DbContext @this, IEnumerable<T> list)

        var state = new EntityNameFilter<T>();
        state.EntityName = typeName;

        // Type information
        if (state.EntityName == null)
            throw new Exception("Type cannot be null");

        // Context information
        var context = @this;

        // Data information
        var entityList = ObjectConversionExtensions.ToListOptimized(list, 0);

        const string entity_column_name = "zzz_entity";

        // Guess the type from the list
        if (state.EntityName == typeof(object).Name)
        {
            if (entityList.Count == 0)
                return new DataTable();

            var item = entityList[0];
            var type = item.GetType();
            // The inferred name comes from the unwrapped runtime type of the first item.
            state.EntityName = ObjectContext.GetObjectType(type).Name;
        }

        // Model information
        var model = GetModel(context);
        var entityType = model.ConceptualModel.EntityTypes.Find(state.IsEntityNamed);

        if (entityType == null)
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", state.EntityName));

        if (entityType.IsTPC)
        {
            if (entityType.BaseType == null)
                throw new Exception("TPC base type is invalid for method \"ToDataTable\", use method \"ToDataSet\" and include inheritance instead.");
        }

        // Create bulk data
        var dt = new DataTable { TableName = entityType.Name };

        // Load in table information and primary keys
        DataTableBuilder.SetColumns(dt, entityType, keyOnly);

        if (addEntityColumn)
            dt.Columns.Add(entity_column_name, typeof(object));

        DataTableBuilder.SetData(@this, entityList, dt, entityType, addedObjects, keyOnly);

        BulkRetrieveOnlyMappingHavingModificationInformation(dt);
        #endregion

        return dt;
    }
}
