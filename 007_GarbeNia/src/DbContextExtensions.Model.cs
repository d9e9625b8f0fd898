using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using IObjectContextAdapter = System.Data.Entity.Infrastructure.IObjectContextAdapter;
using System.Linq;
using GarbeNia;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// The model, connection and data source helpers the bulk operations of a context share.
/// </summary>
public static partial class DbContextExtensions
{
    /// <summary>The model of each context type, built once from its metadata.</summary>
    private static readonly ConcurrentDictionary<string, DbModel> ModelCache = new ConcurrentDictionary<string, DbModel>();

    /// <summary>Returns the model (conceptual, store and mapping) of the context, built on first use.</summary>
    public static DbModel GetModel(this DbContext @this)
    {
        return ModelCache.GetOrAdd(GetConnectionKey(@this), key => EdmMappingRules.BuildModelFromContext(@this));
    }

    /// <summary>Drops the cached model and mappings of the context, so the next use builds them again.</summary>
    public static void RefreshModel(this DbContext @this)
    {
        ModelCache.TryRemove(GetConnectionKey(@this), out _);
        BulkCopyExtensions.MappingCache.Clear();
    }

    /// <summary>The key of the context's model: one model per context type.</summary>
    internal static string GetConnectionKey(DbContext context)
    {
        var contextType = context.GetType();
        return string.IsNullOrEmpty(contextType.AssemblyQualifiedName) ? contextType.FullName : contextType.AssemblyQualifiedName;
    }

    /// <summary>Returns the ObjectContext behind the DbContext.</summary>
    public static ObjectContext GetObjectContext(this DbContext @this)
    {
        return ((IObjectContextAdapter)@this).ObjectContext;
    }

    /// <summary>Walks the type of the context up to ObjectContext itself.</summary>
    public static Type GetRealType(this ObjectContext @this)
    {
        var type = @this.GetType();

        while (type != typeof(ObjectContext))
        {
            type = type.BaseType;
        }

        return type;
    }

    internal static void OpenConnection(DbConnection connection, DbContext context)
    {
        // Opening through the context's database keeps Entity Framework aware of the open
        // connection when it is the context's own.
        if (connection == context.Database.Connection)
        {
            context.Database.Connection.Open();
        }
        else
        {
            connection.Open();
        }
    }

    internal static void CloseConnection(DbConnection connection, DbContext context)
    {
        connection.Close();
    }

    internal static void CloseOpenedConnection(DbConnection connection, DbContext context)
    {
        if (connection.State != ConnectionState.Closed)
        {
            CloseConnection(connection, context);
        }
    }

    /// <summary>Applies what the context itself configures to an operation run for it.</summary>
    internal static void ApplyBulkOperationOptions(BulkOperation operation, DbContext context)
    {
        // The context's SQL log also receives the operation's log, unless the operation has one.
        if (operation.Log == null && context.Database.Log != null)
        {
            operation.Log = context.Database.Log;
        }
    }

    /// <summary>
    /// The source of an entity operation: the entities themselves, read through their member paths,
    /// so values the database generates are written back to them.
    /// </summary>
    internal static object ToDataSource(DbContext context, List<object> list, Type type, List<object> entitiesToUpdate, bool keyOnly, bool addEntityColumn, List<string> notMappedColumns, bool skipInsertForInternalFeatures)
    {
        return list;
    }

    internal static object ToDataSource(DbContext context, List<object> list, string typeName, List<object> entitiesToUpdate, bool keyOnly, bool addEntityColumn, List<string> notMappedColumns, bool skipInsertForInternalFeatures)
    {
        return list;
    }

    public static DataTable ToDataTable(this DbContext context, List<object> list, Type type, bool keyOnly = false, bool addEntityColumn = false)
    {
        return ToDataTable(context, list, ObjectContext.GetObjectType(type).Name, null, keyOnly, addEntityColumn);
    }

    public static DataTable ToDataTable(this DbContext context, List<object> list, string typeName, bool keyOnly = false, bool addEntityColumn = false)
    {
        return ToDataTable(context, list, typeName, null, keyOnly, addEntityColumn);
    }

    internal static DataTable ToDataTable(DbContext context, List<object> list, Type type, List<object> entitiesToUpdate, bool keyOnly, bool addEntityColumn)
    {
        return ToDataTable(context, list, ObjectContext.GetObjectType(type).Name, entitiesToUpdate, keyOnly, addEntityColumn);
    }

    /// <summary>
    /// One row per entity, one column per stored member path of the entity type (named as
    /// BulkCopyExtensions.GetColumnMappings names the sources), and with addEntityColumn a
    /// "zzz_entity" column holding the entity.
    /// </summary>
    internal static DataTable ToDataTable(DbContext context, List<object> list, string typeName, List<object> entitiesToUpdate, bool keyOnly, bool addEntityColumn)
    {
        var entityType = GetModel(context).ConceptualModel.EntityTypes.Find(x => x.Name == typeName);
        if (entityType == null)
        {
            throw new Exception(string.Format("Conceptual entity type not found: {0}.", typeName));
        }

        var keyNames = new HashSet<string>(GetKeyProperties(entityType).Select(x => x.Name));
        var accessors = entityType.EntityTypeMapping.MappingFragment.ScalarAccessors
            .Where(x => x.IsStorageMapped && !x.IsComputed && (!keyOnly || keyNames.Contains(x.AccessorPath)))
            .ToList();

        var table = new DataTable(entityType.Name);
        foreach (var accessor in accessors)
        {
            var columnName = accessor.IsExternalKey ? "ZZZ_Association_" + accessor.ColumnName : accessor.AccessorPath;
            if (!table.Columns.Contains(columnName))
            {
                var columnType = accessor.Type == null ? typeof(object) : Nullable.GetUnderlyingType(accessor.Type) ?? accessor.Type;
                table.Columns.Add(columnName, columnType);
            }
        }

        if (addEntityColumn)
        {
            table.Columns.Add("zzz_entity", typeof(object));
        }

        foreach (var entity in list)
        {
            var row = table.NewRow();
            foreach (var accessor in accessors)
            {
                var columnName = accessor.IsExternalKey ? "ZZZ_Association_" + accessor.ColumnName : accessor.AccessorPath;
                row[columnName] = accessor.ConstantValue ?? ReadPath(entity, accessor.AccessorPath) ?? DBNull.Value;
            }

            if (addEntityColumn)
            {
                row["zzz_entity"] = entity;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    private static IEnumerable<Property> GetKeyProperties(SchemaEntityType entityType)
    {
        while (entityType.BaseType != null)
        {
            entityType = entityType.BaseType;
        }

        return entityType.Properties.Where(x => x.IsPrimaryKey);
    }

    /// <summary>The value at a dotted member path, or null when a step of it is null.</summary>
    private static object ReadPath(object entity, string path)
    {
        var current = entity;
        foreach (var name in path.Split('.'))
        {
            if (current == null)
            {
                return null;
            }

            var type = current.GetType();
            var property = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (property != null)
            {
                current = property.GetValue(current, null);
                continue;
            }

            var field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            current = field == null ? null : field.GetValue(current);
        }

        return current;
    }
}
